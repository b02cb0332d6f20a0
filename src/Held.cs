/*
 * Holds per-weapon state as public fields and has no logic of its own, so other code fills and
 * reads it. Scale and LocalScale start at 1, Rot starts at identity and NoSync starts as an empty
 * set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelraVia
{
  // A held weapon and the matching parts of its clone.
  internal sealed class Held
  {
    public GameObject Source;
    public ItemDrop.ItemData Item;
    public string Name;

    public GameObject Clone;
    public Transform[] Src;
    public Transform[] Dst;
    public Renderer[] SrcR;
    public Renderer[] DstR;
    public MeshFilter[] SrcF;
    public MeshFilter[] DstF;
    public SkinnedMeshRenderer[] SrcS;
    public SkinnedMeshRenderer[] DstS;

    public float Scale = 1f;
    public Quaternion Rot = Quaternion.identity;
    public HashSet<Renderer> NoSync = new HashSet<Renderer>();
    public CrossbowShape Shape;
    public Vector3 Pos;
    public float ClipPush;
    public float LocalScale = 1f;

    public Vector3[] Points;
  }
}
