using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VelraVia;

/// <summary>
/// The crossbow in the hands, in first person.
///
/// There is no model of its own, and none is made here: the weapon already on
/// the character is copied, its scripts and effects taken away, and it is held
/// in front of the camera.
/// </summary>
internal static class Viewmodel
{
    private const float Depth = 0.30f;

    private static GameObject _root;   // in the camera, every late update
    private static GameObject _holder; // never moved: instantiate EVERYTHING in here

    private static Held _main;

    private static bool _dirty = true;
    private static bool _rebuild = true;

    // Settings.
    private static readonly Dictionary<string, Vector3> ItemTurns = new(StringComparer.OrdinalIgnoreCase);
    private static float _aimSize = 1f;

    // Read by reflection, without Harmony patches.
    private static FieldInfo _rightInstance, _leftInstance, _helmetInstance, _chestInstances;
    private static FieldInfo _rightItem, _leftItem;

    // Names already logged, so each is logged once.
    private static readonly HashSet<string> Logged = new();

    // Reload, shot and raise state.
    private static Func<Player, bool> _reloadQueued;
    private static float _reload, _reloadVel;
    private static float _shot, _shotTime;
    private static bool _wasReloading;
    private static float _raise, _raiseVel;

    // Wall pull: the weapon is drawn back when the view is blocked close ahead.
    private static int _wallMask;
    private static float _wall, _wallVel;

    // Point aim: the weapon is shifted and canted while aiming.
    private static bool _pointOn;
    private static float _point, _pointVel;
    private static Pose _hip, _run, _aim;
    private static Vector3 _offset;

    // Near clip plane in design units, the tangent of half the design FOV, and the aspect ratio.
    private static float _nearDesign = 0.15f, _tanV = 0.6f, _aspect = 1.78f;

    // Weapon sway from turning and strafing.
    private static Quaternion _lastCamRot;
    private static bool _camKnown;
    private static Vector3 _sway, _swayVel;          // rotation
    private static Vector3 _swayPos, _swayPosVel;     // position

    // Reload progress, read from the player's action queue; -1 when it cannot be read.
    private static float _reloadProgress = -1f;
    private static FieldInfo _actionQueue, _actionType, _actionTime, _actionDuration;

    // Recoil springs.
    private static Vector3 _recoilPos, _recoilPosVel, _recoilRot, _recoilRotVel;

    // Summed motion offsets, applied in Place.
    private static Vector3 _motionPos, _motionRot;

    internal static float PointBlend => _point;

    /// <summary>
    /// The holder that is never moved, created on demand.
    /// </summary>
    internal static Transform Holder
    {
        get
        {
            EnsureHolder();
            return _holder.transform;
        }
    }

    private static void Fields()
    {
        // The lookups are cached after the first time the right-hand field is found.
        if (_rightInstance != null) return;

        _rightInstance = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        _leftInstance = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        _helmetInstance = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
        _chestInstances = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
        _rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        _leftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        MethodInfo m = AccessTools.Method(typeof(Player), "IsReloadActionQueued");
        if (m != null) _reloadQueued = AccessTools.MethodDelegate<Func<Player, bool>>(m);

        _wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    /// <summary>
    /// Judged by the item's skill.
    /// </summary>
    internal static bool IsCrossbow(ItemDrop.ItemData item) =>
        item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Crossbows;

    internal static bool HoldsCrossbow(Player player) =>
        player != null && IsCrossbow(player.GetCurrentWeapon());

    internal static GameObject Instance(VisEquipment vis, bool left)
    {
        Fields();
        return vis == null ? null : (left ? _leftInstance : _rightInstance)?.GetValue(vis) as GameObject;
    }

    internal static List<GameObject> ChestInstances(VisEquipment vis)
    {
        Fields();
        return vis == null || _chestInstances == null
            ? null
            : _chestInstances.GetValue(vis) as List<GameObject>;
    }

    /// <summary>
    /// Everything that swaps a prefab onto the character — the items in both
    /// hands, the helmet and the chest pieces. A change in any of these changes
    /// the signature.
    /// </summary>
    internal static int Signature(VisEquipment vis)
    {
        Fields();
        // Overflow wraps instead of throwing. An empty slot counts as 0, and the order of the
        // slots and chest pieces changes the result.
        unchecked
        {
            int hash = 17;
            hash = hash * 31 + Id(Instance(vis, false));
            hash = hash * 31 + Id(Instance(vis, true));
            hash = hash * 31 + Id(_helmetInstance?.GetValue(vis) as GameObject);
            if (_chestInstances?.GetValue(vis) is List<GameObject> chest)
                foreach (GameObject item in chest) hash = hash * 31 + Id(item);
            return hash;
        }
    }

    private static int Id(GameObject go) => go ? go.GetInstanceID() : 0;

    internal static void MarkDirty(bool rebuild)
    {
        _dirty = true;
        _rebuild |= rebuild;
    }

    /// <summary>
    /// Switches point aim on or off.
    /// </summary>
    internal static void TogglePointAim()
    {
        _pointOn = !_pointOn;
        Plugin.Show(_pointOn ? "Nişan: yatık (point aim)" : "Nişan: düz");
    }

    private static void EnsureHolder()
    {
        if (_holder) return;
        _holder = new GameObject("VelraVia Holder");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
    }

    private static void EnsureRoot()
    {
        if (_root) return;
        _root = new GameObject("VelraVia Viewmodel");
        UnityEngine.Object.DontDestroyOnLoad(_root);
    }

    /// <summary>Removes the weapon clone and the arms rig.</summary>
    internal static void DestroyAll()
    {
        Destroy(ref _main);
        ArmsRig.DestroyRig();
    }

    private static void Destroy(ref Held held)
    {
        if (held != null && held.Clone)
            UnityEngine.Object.Destroy(held.Clone);
        held = null;
    }

    private static void ParseSettings()
    {
        _hip = ParsePose(Plugin.XbHipPose.Value);
        _run = ParsePose(Plugin.XbSprintPose.Value);

        // Aim pose in centimetres: side, height (down is positive), distance.
        _aim.Pos = new Vector3(Plugin.XbAimSide.Value, -Plugin.XbAimHeight.Value, Plugin.XbAimDistance.Value) * 0.01f;
        _aim.Rot = Quaternion.Euler(-Plugin.XbAimTilt.Value, 0f, 0f);
        _aimSize = Plugin.XbAimSize.Value;

        _offset = Plugin.Vector(Plugin.VmOffset.Value);

        ArmsRig.Offset = Plugin.Vector(Plugin.VmArmsOffset.Value);
        // Hand shifts in centimetres.
        ArmsRig.RightShift = Plugin.Vector(Plugin.XbRightHand.Value) * 0.01f;
        ArmsRig.LeftShift = Plugin.Vector(Plugin.XbLeftHand.Value) * 0.01f;
        ArmsRig.CurlShare = Plugin.XbFingerCurl.Value;

        // Item turns are only read in Build, so a change reaches an existing copy only when it is
        // rebuilt.
        ItemTurns.Clear();
        foreach (string line in (Plugin.VmItemRotations.Value ?? "").Split(';'))
        {
            int at = line.IndexOf('=');
            // Lines without '=' or starting with it are skipped. A name given twice keeps the last
            // value, and case is ignored.
            if (at > 0) ItemTurns[line.Substring(0, at).Trim()] = Plugin.Vector(line.Substring(at + 1));
        }
    }

    private static Pose ParsePose(string text)
    {
        float[] n = Plugin.Numbers(text, 6); // meters, meters, meters, degrees, degrees, degrees
        return new Pose
        {
            Pos = new Vector3(n[0], n[1], n[2]),
            Rot = Quaternion.Euler(n[3], n[4], n[5]),
        };
    }

    /// <summary>
    /// Late Update: the clone is already where the camera is, so that
    /// it does not lag behind the camera by one frame.
    /// </summary>
    internal static void LateTick(Player player, Camera camera, bool active)
    {
        Fields();

        // Settings are only parsed when marked dirty, not every frame.
        if (_dirty)
        {
            _dirty = false;
            ParseSettings();
            if (_rebuild)
            {
                _rebuild = false;
                DestroyAll();
            }
        }

        bool on = active && Plugin.VmEnabled.Value && player != null && camera != null &&
                  !InventoryGui.IsVisible() && !Minimap.IsOpen() && !player.InCutscene();

        if (!on)
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            // With the view hidden, the next frame takes its rotation as the start point, so the
            // turn rate is zero then.
            _camKnown = false; // new rotation — not a flick
            // This runs only when the view is turned off, not when a menu or cutscene hides it.
            if (!active) _raise = 1f; // comes up again when shown
            return;
        }

        EnsureRoot();
        if (!_root.activeSelf) _root.SetActive(true);

        float dt = Time.deltaTime;

        // Follows the camera.
        Transform t = _root.transform;
        t.position = camera.transform.position;
        t.rotation = camera.transform.rotation;

        // Depth scale, so the weapon looks the same at any camera field of view.
        float ratio = Mathf.Tan(Plugin.VmFov.Value * 0.5f * Mathf.Deg2Rad)
                      / Mathf.Max(0.05f, Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad));
        // The ratio is the design FOV tangent over the camera FOV tangent. For example, a design
        // of 60° and a camera of 90° give tan 30° / tan 45° ≈ 0.577. The clamp keeps it between
        // 0.3 and 3.
        ratio = Mathf.Clamp(ratio, 0.3f, 3f);
        // Only depth is stretched, so the weapon keeps its on-screen size while the FOV changes.
        // At ratio 0.577 the z scale is 0.3 · 0.577 ≈ 0.173.
        t.localScale = new Vector3(Depth, Depth, Depth * ratio);

        // Inputs for NearPush.
        _nearDesign = camera.nearClipPlane / (Depth * ratio);
        _tanV = Mathf.Tan(Plugin.VmFov.Value * 0.5f * Mathf.Deg2Rad);
        // The aspect is kept between 1 and 4, so a tall or very wide window does not shrink or
        // blow up the box NearPush checks.
        _aspect = Mathf.Clamp(camera.aspect, 1f, 4f);

        // UpdateHeld must come before StepMotion, because motion reads _main for the reload and
        // wall checks.
        UpdateHeld(player);

        StepMotion(player, camera, dt);

        // Place runs after Sync, so the pose it writes to the clone root is final for this frame.
        // ArmsRig comes last so it reads the pose Place just stored.
        if (_main != null)
        {
            Sync(_main);
            Place(_main);
        }

        // The arms follow the weapon.
        ArmsRig.Update(player, t, _main);
    }

    /// <summary>Picks up new weapons, throws away ones that have gone.</summary>
    private static void UpdateHeld(Player player)
    {
        VisEquipment vis = player.GetVisEquipment();
        ItemDrop.ItemData current = player.GetCurrentWeapon();

        // "Which hand" is decided by the character's own item, not by the instance.
        ItemDrop.ItemData inRight = _rightItem?.GetValue(player) as ItemDrop.ItemData;
        ItemDrop.ItemData inLeft = _leftItem?.GetValue(player) as ItemDrop.ItemData;

        ItemDrop.ItemData item = null;
        GameObject source = null;
        if (IsCrossbow(current))
        {
            // Only a weapon that sits in one of the two hands gets a copy. Otherwise source stays
            // empty and the copy is removed.
            if (current == inRight) source = Instance(vis, left: false);
            else if (current == inLeft) source = Instance(vis, left: true);

            item = source ? current : null;
        }

        Held before = _main;
        _main = Refresh(_main, source, item);

        // A fresh weapon, or one swapped for another — it comes up from below, recoil reset.
        if (_main != null && _main != before)
        {
            // The raise starts from full and the recoil is reset each time a new Held replaces the
            // old one, including a rebuild of the same weapon.
            _raise = 1f;
            _raiseVel = 0f;
            _recoilRotVel = _recoilPosVel = _recoilRot = _recoilPos = Vector3.zero;
        }
    }

    private static Held Refresh(Held held, GameObject source, ItemDrop.ItemData item)
    {
        if (!source || item == null)
        {
            Destroy(ref held);
            return null;
        }

        // The copy is only kept when the source, the item and the clone itself are all unchanged.
        if (held != null && held.Source == source && held.Item == item && held.Clone)
            return held;

        // Another source or item: the clone is built again.
        Destroy(ref held);
        return Build(source, item);
    }

    /// <summary>What the weapon is called — by prefab, not by visual, so that the table and the settings can find it.</summary>
    private static string PrefabName(ItemDrop.ItemData item, GameObject source) =>
        item != null && item.m_dropPrefab ? item.m_dropPrefab.name : source.name.Replace("(Clone)", "").Trim();

    // -- making the clone -------------------------------------------------

    /// <summary>
    /// A copy of the weapon in the character's hands; the scripts, physics and
    /// effects that could act on the character are removed.
    /// </summary>
    private static Held Build(GameObject source, ItemDrop.ItemData item)
    {
        GameObject clone = null;
        try
        {
            EnsureHolder();
            EnsureRoot();

            // The holder is inactive, so the copy arrives inactive in the hierarchy and none of
            // its scripts wake up before Strip removes them. It is only activated later, when it
            // moves under the root.
            clone = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            clone.name = "VelraVia " + source.name;

            var held = new Held
            {
                Source = source,
                Item = item,
                Clone = clone,
                Name = PrefabName(item, source),
                Src = source.GetComponentsInChildren<Transform>(true),
                Dst = clone.GetComponentsInChildren<Transform>(true),
            };

            // If the transform trees do not match up, the transforms are not mirrored.
            if (held.Src.Length != held.Dst.Length)
            {
                // When the trees do not match, Sync does not mirror transforms, and PairRenderers
                // leaves every pair list empty but not null.
                held.Src = held.Dst = null;
            }

            // The clone is measured only after Strip, so that removed parts do not enlarge the measurement.
            Strip(clone, held.NoSync, Plugin.VmParticles.Value, null);

            SetupRenderers(clone);
            PairRenderers(held);

            // The weapon's world scale on the character is averaged over the axes, with a floor so
            // it is never zero. For example, a scale of (1, 1, 0.7) gives 0.9.
            Vector3 scale = source.transform.lossyScale;
            held.Scale = Mathf.Max(0.0001f, (Mathf.Abs(scale.x) + Mathf.Abs(scale.y) + Mathf.Abs(scale.z)) / 3f);

            // The clone goes under the root, which follows the camera. This comes before
            // Measure, which skips what is not active in the hierarchy (all of it under the holder).
            clone.transform.SetParent(_root.transform, false);
            Bounds bounds = Measure(held);
            held.Shape = CrossbowFit.Get(held.Name, bounds);

            // "Rotation per item" from the settings, on top of what the table says.
            if (ItemTurns.TryGetValue(held.Name, out Vector3 extra))
                held.Shape.Extra = Quaternion.Euler(extra);

            // The clone root is reset here. From now on Place sets its pose every frame, and Sync
            // never touches it.
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;

            // Logged once per name, to help tune it in the settings.
            if (Logged.Add(held.Name))
            {
                var shape = held.Shape;
                Plugin.Log.LogInfo($"Viewmodel: {held.Name}{(shape.Measured ? " from the crossbow table" : " judged from its size (not in the table)")}, turn {shape.Yaw:0.0}, roll {shape.Roll:0}" +
                                   $"{(extra != Vector3.zero ? $", plus {extra} from Rotation per item" : "")}. If it sits turned, add it to \"Rotation per item\".");
            }

            return held;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Viewmodel: could not copy {source.name}: {ex}");
            if (clone != null) UnityEngine.Object.Destroy(clone);
            // With no Held, _main stays empty, so the copy is tried again on the next frame the
            // weapon is held.
            return null;
        }
    }

    /// <summary>
    /// Removes what could act on the character: scripts, joints, cloth, effects.
    /// The renderers and filters remain, or only those in keepOnly when it is given.
    /// </summary>
    internal static void Strip(GameObject clone, HashSet<Renderer> noSync, bool keepParticles,
        HashSet<Renderer> keepOnly)
    {
        var remove = new List<Component>();
        // Transforms are never added to the list, since Unity cannot remove them; everything else
        // that is not kept ends up in the list.
        foreach (Component c in clone.GetComponentsInChildren<Component>(true))
        {
            if (c == null || c is Transform) continue;

            // Only the listed renderers and their filters are kept.
            if (keepOnly != null)
            {
                if (c is Renderer cr && keepOnly.Contains(cr)) continue;
                if (c is MeshFilter cf && keepOnly.Contains(cf.GetComponent<Renderer>())) continue;
            }
            else if (c is MeshFilter or MeshRenderer or SkinnedMeshRenderer ||
                     (keepParticles && c is ParticleSystem or ParticleSystemRenderer))
            {
                continue;
            }

            // The LOD check only runs when noSync is given, so a call without it leaves the lower
            // LOD renderers on.
            if (c is LODGroup lodGroup && noSync != null)
            {
                // Lower LOD renderers are switched off and never mirrored.
                LOD[] lods = lodGroup.GetLODs();
                // A renderer listed in LOD 0 stays on even when a lower LOD also lists it.
                var highest = new HashSet<Renderer>();
                if (lods.Length > 0)
                    foreach (Renderer r in lods[0].renderers)
                        if (r) highest.Add(r);

                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers)
                    {
                        if (!r || highest.Contains(r)) continue;
                        r.enabled = false;
                        noSync.Add(r);
                    }
            }

            remove.Add(c);
        }

        // Scripts first, twice, for those that another script depends on.
        for (int pass = 0; pass < 2; pass++)
            foreach (Component c in remove)
                if (c != null && c is MonoBehaviour) Kill(c);

        // After the scripts: joints, cloth and particle systems, which can hold on to other parts
        // of the object.
        foreach (Component c in remove)
            if (c != null && (c is Joint || c.GetType().Name == "Cloth" || c is ParticleSystem)) Kill(c);

        // MeshFilters are left for last because a renderer still on the object may need them.
        foreach (Component c in remove)
            if (c != null && c is not MeshFilter) Kill(c);

        // The last pass takes whatever an earlier pass could not remove.
        foreach (Component c in remove)
            if (c != null) Kill(c);
    }

    private static void Kill(Component component)
    {
        // DestroyImmediate takes the part away at once, so Measure in the same frame no longer
        // sees it. A part that another part still requires throws here; it is skipped and tried
        // again in a later pass.
        try { UnityEngine.Object.DestroyImmediate(component); }
        catch (Exception) { }
    }

    /// <summary>
    /// Renderer settings for the clone: shadows for meshes, no occlusion culling, no camera motion vectors.
    /// </summary>
    internal static void SetupRenderers(GameObject clone)
    {
        foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
        {
            bool visible = r is MeshRenderer or SkinnedMeshRenderer;

            r.shadowCastingMode = visible ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = Plugin.VmReceiveShadows.Value;
            r.allowOcclusionWhenDynamic = false;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.Object;

            if (r is SkinnedMeshRenderer skinned)
            {
                // Skinned even when off the camera's view.
                skinned.updateWhenOffscreen = true;
            }
        }

        foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule m = ps.main;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy; // Inherits the weapon's scale.
        }
    }

    private static void PairRenderers(Held held)
    {
        var srcR = new List<Renderer>(); var dstR = new List<Renderer>();
        var srcF = new List<MeshFilter>(); var dstF = new List<MeshFilter>();
        var srcS = new List<SkinnedMeshRenderer>(); var dstS = new List<SkinnedMeshRenderer>();
        // Pairs are collected in tree order, so the source and copy lists line up index for index.
        if (held.Src != null)
            for (int i = 0; i < held.Src.Length; i++)
            {
                Transform s = held.Src[i], d = held.Dst[i];
                if (!s || !d) continue;

                Renderer rs = s.GetComponent<Renderer>();
                Renderer rd = d.GetComponent<Renderer>();
                if (rs && rd && !held.NoSync.Contains(rd)) // Lower LODs are not mirrored.
                {
                    srcR.Add(rs); dstR.Add(rd);
                }
                if (s.GetComponent<MeshFilter>() is MeshFilter fs && fs && d.GetComponent<MeshFilter>() is MeshFilter fd && fd)
                {
                    srcF.Add(fs); dstF.Add(fd);
                }
                if (rs is SkinnedMeshRenderer ss && ss && rd is SkinnedMeshRenderer sd && sd) { srcS.Add(ss); dstS.Add(sd); }
            }
        held.SrcR = srcR.ToArray(); held.DstR = dstR.ToArray();
        held.SrcF = srcF.ToArray(); held.DstF = dstF.ToArray();
        held.SrcS = srcS.ToArray(); held.DstS = dstS.ToArray();
    }

    /// <summary>
    /// Every frame: transforms, visibility and meshes mirrored from the
    /// character's weapon onto the clone.
    /// </summary>
    private static void Sync(Held held)
    {
        if (!held.Source) return; // the character's weapon has gone

        if (held.Src != null)
            for (int i = 1; i < held.Src.Length; i++) // index 0 is the clone root, placed by Place
            {
                Transform s = held.Src[i], d = held.Dst[i];
                if (!s || !d) continue;

                d.localPosition = s.localPosition;
                d.localRotation = s.localRotation;
                d.localScale = s.localScale;

                bool on = s.gameObject.activeSelf;
                if (d.gameObject.activeSelf != on) d.gameObject.SetActive(on);
            }

        // Enabled state and meshes are copied only when they differ.
        for (int i = 0; i < held.SrcR.Length; i++)
        {
            if (!held.SrcR[i] || !held.DstR[i]) continue;
            if (held.DstR[i].enabled != held.SrcR[i].enabled)
                held.DstR[i].enabled = held.SrcR[i].enabled;
        }
        for (int i = 0; i < held.SrcF.Length; i++)
        {
            if (!held.SrcF[i] || !held.DstF[i]) continue;
            if (held.DstF[i].sharedMesh != held.SrcF[i].sharedMesh) held.DstF[i].sharedMesh = held.SrcF[i].sharedMesh;
        }
        for (int i = 0; i < held.SrcS.Length; i++)
        {
            if (!held.SrcS[i] || !held.DstS[i]) continue;
            if (held.DstS[i].sharedMesh != held.SrcS[i].sharedMesh) held.DstS[i].sharedMesh = held.SrcS[i].sharedMesh;
        }
    }

    private static Bounds Measure(Held held)
    {
        Transform root = held.Clone.transform;
        var pts = new List<Vector3>();

        foreach (MeshFilter mf in held.Clone.GetComponentsInChildren<MeshFilter>(true))
        {
            var r = mf.GetComponent<Renderer>();
            if (!r || held.NoSync.Contains(r) || r is ParticleSystemRenderer || !mf.gameObject.activeInHierarchy) // the current LOD and the visible one only
                continue;

            AddMesh(pts, mf.sharedMesh, mf.transform, root);
        }

        foreach (SkinnedMeshRenderer sk in held.Clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (held.NoSync.Contains(sk) || !sk.gameObject.activeInHierarchy) continue;

            AddMesh(pts, sk.sharedMesh, sk.transform, root);
        }

        held.Points = pts.ToArray();

        // with no mesh — a rifle-sized box instead of an error.
        if (pts.Count == 0) return new Bounds(new Vector3(0f, 0f, -0.10f), new Vector3(1f, 0.15f, 1.4f));

        // The bounds start at the first point with no size, so the origin is not included unless a
        // point lies there.
        var bounds = new Bounds(pts[0], Vector3.zero);
        foreach (Vector3 p in pts) bounds.Encapsulate(p);
        return bounds;
    }

    private static void AddMesh(List<Vector3> points, Mesh mesh, Transform transform, Transform root)
    {
        if (!mesh) return;
        Bounds b = mesh.bounds;
        for (int corner = 0; corner < 8; corner++)
        {
            var local = new Vector3((corner & 1) == 0 ? b.min.x : b.max.x,
                                    (corner & 2) == 0 ? b.min.y : b.max.y,
                                    (corner & 4) == 0 ? b.min.z : b.max.z);
            // All 8 corners of the mesh's local box are taken into clone root space, so a rotated
            // part can give a box larger than its mesh.
            points.Add(root.InverseTransformPoint(transform.TransformPoint(local)));
        }
    }

    // -- motion -----------------------------------------------------------

    /// <summary>
    /// All the damping goes through SmoothDamp: it is critically damped and
    /// unconditionally stable — it cannot start to oscillate the way a per-frame lerp can.
    /// That keeps the weapon's damping frame-rate independent too.
    /// </summary>
    private static float Damp(float current, float target, ref float velocity, float time, float dt)
    {
        // When dt is zero (for example while paused), nothing moves and the velocity is kept. The
        // smooth time is held at 1 ms or more, as SmoothDamp needs a positive time.
        if (dt <= 0f) return current;
        return Mathf.SmoothDamp(current, target, ref velocity, Mathf.Max(0.001f, time), float.PositiveInfinity, dt);
    }

    private static Vector3 Damp(Vector3 current, Vector3 target, ref Vector3 velocity, float time, float dt)
    {
        if (dt <= 0f) return current;
        return Vector3.SmoothDamp(current, target, ref velocity, Mathf.Max(0.001f, time), float.PositiveInfinity, dt);
    }

    /// <summary>
    /// A damped spring, stepped in 10 ms pieces so that a long frame does not blow it up.
    /// </summary>
    private static void Spring(ref Vector3 value, ref Vector3 velocity, float stiffness, float damping, float dt)
    {
        if (dt <= 0f) return;
        // The frame is split into equal steps of at most 10 ms. For example, dt = 0.033 gives 4
        // steps of 0.00825.
        int steps = Mathf.CeilToInt(dt / 0.01f);
        float s = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            // Velocity is updated before value, so each step moves with the new velocity. With
            // stiffness 90 and damping 13 the damping ratio is 13 / (2·√90) ≈ 0.69, so a kick
            // overshoots a little and settles in about half a second.
            velocity += (-stiffness * value - damping * velocity) * s;
            value += velocity * s;
        }
    }

    /// <summary>
    /// All motion in one place: reload, raise, point aim, wall pull, sway,
    /// bob, shot shake, idle, jump and recoil.
    /// </summary>
    private static void StepMotion(Player player, Camera camera, float dt)
    {
        float smooth = Plugin.VmSmoothness.Value;
        float aim = TpsCamera.AimBlend;

        // Reloading: the game's own reload action is queued.
        bool reload = _main != null && _reloadQueued != null && _reloadQueued.Invoke(player);

        // Progress of the reload action; once it is gone, the pose runs on to the end.
        float queued = reload ? ReloadProgress(player) : -1f;
        // While the action can be read, its progress is used directly. After the reload ends, the
        // value runs on to 1 at 2 per second, which takes 0.5 s from 0. A −1 is treated as 0
        // first.
        if (queued >= 0f) _reloadProgress = queued;
        else if (!reload) _reloadProgress = Mathf.MoveTowards(Mathf.Max(0f, _reloadProgress), 1f, dt * 2f);

        // Reload finished and the weapon loaded: a small snap.
        if (_wasReloading && !reload && _main != null && player.IsWeaponLoaded())
        {
            // This only runs on the frame the reload ends, and only if the weapon is then loaded.
            float snap = Plugin.VmReloadMotion.Value;
            _recoilRotVel += new Vector3(-16f, 3f, 7f) * snap;
            _recoilPosVel += new Vector3(0f, 0.03f, -0.07f) * snap;
        }
        _wasReloading = reload;

        _reload = Damp(_reload, reload ? 1f : 0f, ref _reloadVel, 0.2f * smooth, dt);

        _raise = Damp(_raise, 0f, ref _raiseVel, 0.2f * smooth, dt);

        _point = Damp(_point, _pointOn ? 1f : 0f, ref _pointVel, 0.2f * smooth, dt);

        // Wall pull: measured along the camera's line of sight, triggers ignored.
        float blocked = 0f;
        if (Plugin.VmWallPull.Value && _main != null &&
            Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit wall, 0.8f, _wallMask,
                QueryTriggerInteraction.Ignore))
        {
            // A hit at 0.2 or nearer gives full pull, 0.5 gives half, and 0.8 gives none, matching
            // the ray length.
            blocked = Mathf.Clamp01(1f - (wall.distance - 0.2f) / 0.6f);
        }

        _wall = Damp(_wall, blocked, ref _wallVel, 0.15f * smooth, dt);

        // How fast the camera turns — this is what makes the weapon feel inertial.
        Quaternion camRot = camera.transform.rotation;
        if (!_camKnown) { _camKnown = true; _lastCamRot = camRot; }
        Vector3 flick = (Quaternion.Inverse(_lastCamRot) * camRot).eulerAngles;
        _lastCamRot = camRot;

        float turnYaw = 0f, turnPitch = 0f;
        if (dt > 0.0001f)
        {
            // DeltaAngle maps 0–360 to ±180, so a small turn left is negative and not close to
            // 360. Rates are capped at 720°/s. For example, 2° of yaw in 1/60 s is 120°/s, which
            // gives −1.68° of yaw sway before scaling.
            turnYaw = Mathf.Clamp(Mathf.DeltaAngle(0f, flick.y) / dt, -720f, 720f);
            turnPitch = Mathf.Clamp(Mathf.DeltaAngle(0f, flick.x) / dt, -720f, 720f);
        }

        float sway = Plugin.VmSway.Value * (1f - 0.75f * aim);
        float swaySmooth = Plugin.VmSwaySmoothing.Value * smooth;

        // Sway from turning and strafing, and a little pull back when moving.
        float strafe = FpsCamera.Strafe;
        var swayRot = new Vector3(
            Mathf.Clamp(-turnPitch * 0.012f, -5f, 5f),
            Mathf.Clamp(-turnYaw * 0.014f, -6f, 6f),
            Mathf.Clamp(-turnYaw * 0.010f, -5f, 5f) - strafe * 3f) * sway;

        var swayPos = new Vector3(
            Mathf.Clamp(-turnYaw * 0.00009f, -0.025f, 0.025f) - strafe * 0.010f,
            Mathf.Clamp(turnPitch * 0.00007f, -0.020f, 0.020f),
            -0.008f * Mathf.Clamp01(FpsCamera.Speed01)) * sway;

        _sway = Damp(_sway, swayRot, ref _swayVel, swaySmooth, dt);
        _swayPos = Damp(_swayPos, swayPos, ref _swayPosVel, swaySmooth, dt);

        // Bob: follows the step phase, stronger when sprinting.
        float bob = Plugin.VmBob.Value * Mathf.Lerp(1f, Plugin.VmAimBob.Value, aim);
        float amount = Mathf.Clamp01(FpsCamera.Speed01) * bob;
        float phase = FpsCamera.Phase;
        float runness = FpsCamera.Sprint * Mathf.Min(1f, Plugin.VmSprintPose.Value + 0.3f);

        float sineStep = Mathf.Sin(phase);
        // The value runs from −1.27 to 0.73, so the hand dips further than it rises.
        float sineHand = Mathf.Abs(Mathf.Cos(phase)) * 2f - 1.27f; // twice per cycle

        var armsPos = new Vector3(sineStep * Mathf.Lerp(0.016f, 0.032f, runness),
                                  sineHand * Mathf.Lerp(0.006f, 0.013f, runness), 0f) * amount;
        var armsRot = new Vector3(-sineHand * Mathf.Lerp(0.8f, 1.8f, runness),
                                  sineStep * Mathf.Lerp(0.8f, 3f, runness),
                                  -sineStep * Mathf.Lerp(2.8f, 5.5f, runness)) * amount;

        // -- fire ------------------------------------------------------

        // Shot: a damped shake after firing.
        Vector3 shotPos = Vector3.zero, shotRot = Vector3.zero;
        if (_shot > 0.001f)
        {
            _shotTime += dt;
            // The shot decays at 6.5 per second, so it goes from 1 to 0 in about 0.15 s. Squaring
            // it makes the shake fade faster than linearly.
            _shot = Mathf.Max(0f, _shot - dt * 6.5f);
            float strong = _shot * _shot * Plugin.VmShotFeel.Value;

            // Different frequencies per axis, so the shake does not look regular.
            float w = _shotTime * Mathf.PI * 2f;
            shotRot = new Vector3(Mathf.Sin(w * 17f) * 2.6f,
                                  Mathf.Sin(w * 11f + 1f) * 0.9f,
                                  Mathf.Sin(w * 14f + 2f) * 2f) * strong;
            shotPos = new Vector3(Mathf.Sin(w * 13f + 0.5f) * 0.0015f,
                                  Mathf.Sin(w * 17f) * 0.0025f, 0f) * strong;
        }

        // -- idle and air ----------------------------------------

        float idle = Plugin.VmIdle.Value * (1f - 0.6f * aim) * (1f - Mathf.Clamp01(FpsCamera.Speed01));
        float t = Time.time;

        var idlePos = new Vector3(0f, Mathf.Sin(t * 1.3f) * 0.0022f, 0f) * idle;
        var idleRot = new Vector3(Mathf.Sin(t * 1.3f) * 0.3f, Mathf.Sin(t * 0.65f) * 0.25f, 0f) * idle;

        float jump = Plugin.VmJump.Value;
        var jumpPos = new Vector3(0f, Mathf.Clamp(-FpsCamera.VerticalVel * 0.004f, -0.03f, 0.03f) * FpsCamera.AirW - FpsCamera.Land * 0.045f, 0f) * jump;
        var jumpRot = new Vector3(Mathf.Clamp(FpsCamera.VerticalVel * 0.5f, -4f, 4f) * FpsCamera.AirW + FpsCamera.Land * 5f, 0f, 0f) * jump;

        Spring(ref _recoilPos, ref _recoilPosVel, 90f, 13f, dt);
        Spring(ref _recoilRot, ref _recoilRotVel, 90f, 13f, dt);

        _motionPos = _swayPos + armsPos + idlePos + jumpPos + _recoilPos + shotPos;
        _motionRot = _sway + armsRot + idleRot + jumpRot + _recoilRot + shotRot;
    }

    /// <summary>
    /// Progress of the player's first queued action when it is a reload, 0..1;
    /// -1 when there is none or it cannot be read.
    /// </summary>
    private static float ReloadProgress(Player player)
    {
        try
        {
            if (_actionQueue == null) _actionQueue = AccessTools.Field(typeof(Player), "m_actionQueue");
            if (_actionQueue?.GetValue(player) is not System.Collections.IList queue || queue.Count == 0 || queue[0] == null)
                return -1f;

            // Fields of the queued action, found by reflection.
            object entry = queue[0];
            if (_actionType == null)
            {
                Type type = entry.GetType();
                _actionType = AccessTools.Field(type, "m_type");
                _actionTime = AccessTools.Field(type, "m_time");
                _actionDuration = AccessTools.Field(type, "m_duration");
            }
            if (_actionType == null || _actionTime == null || _actionDuration == null) return -1f;

            // 2 = reload.
            if (Convert.ToInt32(_actionType.GetValue(entry)) != 2) return -1f;

            float duration = (float)_actionDuration.GetValue(entry);
            return duration > 0f ? Mathf.Clamp01((float)_actionTime.GetValue(entry) / duration) : 0f;
        }
        catch (Exception) { return -1f; }
    }

    /// <summary>A smooth step from 0 to 1 between two points.</summary>
    private static float Smooth(float from, float to, float x) =>
        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, x));

    /// <summary>
    /// The pull cycle of the previous frame, to catch the release.
    /// </summary>
    private static float _lastPullCycle;

    /// <summary>
    /// The reload pose from the progress: 0-0.14 away from the hip, then two
    /// pull cycles, then back. The left hand reaches for the rail meanwhile.
    /// </summary>
    private static void ReloadPose(Held held, float p, float weight, ref Vector3 pos, ref Quaternion rot)
    {
        float snap = Plugin.VmReloadMotion.Value;
        // Cleared before any early return, so the left hand never keeps a grip from an earlier
        // frame.
        ArmsRig.LeftReload = 0f;
        if (weight <= 0.001f) return;

        if (p < 0f || snap <= 0.001f)
        {
            // Fallback: no progress to follow — a steady pose.
            pos += new Vector3(0.06f, -0.15f, 0.03f) * weight;
            rot = Quaternion.Euler(-18f * weight, -10f * weight, -15f * weight) * rot;
            return;
        }

        // Away rises over 0–0.14 and falls over 0.86–1. Park is up only between about 0.72 and 1.
        float away = Smooth(0f, 0.14f, p) * (1f - Smooth(0.86f, 1f, p)); // Away.
        float park = Smooth(0.72f, 0.82f, p) * (1f - Smooth(0.9f, 1f, p)); // Parked at the end.

        var farPos = new Vector3(0.05f, -0.13f, 0.03f);
        var farRot = new Vector3(-26f, -12f, -24f);
        var parkRot = new Vector3(-14f, -8f, -10f);

        // Progress from 0.15 to 0.72 is stretched to two pull cycles. The releases, where the
        // cycle passes 0.4, fall at about p = 0.264 and p = 0.549.
        float cycles = Mathf.InverseLerp(0.15f, 0.72f, p) * 2f;
        float cycle = cycles - Mathf.Floor(cycles); // 0..1 per cycle
        bool pulling = p > 0.15f && p < 0.72f;
        float working = 0f;
        if (pulling)
        {
            // The pull rises over the first 40 % of a cycle and eases back over the remaining 60
            // %.
            working = cycle < 0.4f ? Mathf.SmoothStep(0f, 1f, cycle / 0.4f) : 1f - Mathf.SmoothStep(0f, 1f, (cycle - 0.4f) / 0.6f);
            // Release: a spring jerks it back.
            if (_lastPullCycle < 0.4f && cycle >= 0.4f)
            {
                // The release adds to spring velocity, not position, so the recoil spring produces
                // the jerk and lets it die away.
                _recoilRotVel += new Vector3(9f, 0f, -6f) * snap;
                _recoilPosVel += new Vector3(0f, -0.015f, 0.04f) * snap;
            }
        }
        // Outside the pull window this is reset to 0, so the first cycle always begins below 0.4
        // and its release is caught.
        _lastPullCycle = pulling ? cycle : 0f;

        // With Reload motion at 0 the fallback pose above is used instead, so k is never near zero
        // here.
        float k = weight * snap;
        Vector3 euler = Vector3.Lerp(farRot, parkRot, park) * away + new Vector3(5f, 0f, -3f) * working;
        pos += (farPos * away + new Vector3(0f, -0.01f, 0.025f) * working + new Vector3(0f, 0.02f, 0.02f) * park) * k;
        rot = Quaternion.Euler(euler * k) * rot;

        // Left hand on the rail: far while pulling, near at the end.
        CrossbowShape shape = held.Shape;
        // Place sets LocalScale after this call, so this is the scale from the previous frame.
        float localScale = held.LocalScale;
        float hold = Smooth(0.1f, 0.2f, p) * (1f - Smooth(0.86f, 0.95f, p));
        if (hold <= 0.001f || shape == null) return;

        // The rail height and limb distance come from the shape, in clone units. They are
        // multiplied by the scale to get root units, and the grip is kept at least 0.12 back.
        float railUp = shape.Rail * localScale + 0.012f;
        float back = Mathf.Max(0.12f, shape.Limbs * localScale - 0.03f);
        var gripFar = new Vector3(shape.Mid * localScale, railUp, Mathf.Lerp(back, Mathf.Min(0.08f, back), working));
        var gripNear = new Vector3(shape.Mid * localScale + 0.012f, railUp + 0.02f, shape.Limbs * localScale * 0.45f);

        float toNear = Smooth(0.7f, 0.8f, p);
        ArmsRig.LeftReloadGrip = Vector3.Lerp(gripFar, gripNear, toNear);
        ArmsRig.LeftReloadFingers = Vector3.Slerp(new Vector3(0.1f, -0.85f, -0.5f).normalized,
                                                  new Vector3(0.15f, -0.25f, 0.95f).normalized, toNear);
        ArmsRig.LeftReloadPalm = Vector3.Slerp(new Vector3(0f, -0.45f, -1f).normalized,
                                               new Vector3(0f, -1f, -0.1f).normalized, toNear);
        ArmsRig.LeftReload = hold * k;
    }

    private static void Place(Held held)
    {
        float aim = TpsCamera.AimBlend;

        Vector3 basePos = Vector3.Lerp(_hip.Pos, _aim.Pos, aim);
        Quaternion baseRot = Quaternion.Slerp(_hip.Rot, _aim.Rot, aim);

        // Point aim, only while aiming: shifted and canted.
        if (_point > 0.001f && aim > 0.001f)
        {
            float k = _point * aim;
            basePos += new Vector3(0.05f, 0.02f, -0.01f) * k;
            baseRot *= Quaternion.Euler(0f, 0f, -Plugin.VmPointCant.Value * k);
        }

        // Sprint pose, not while aiming.
        float runness = Mathf.Clamp01(FpsCamera.Sprint * Plugin.VmSprintPose.Value) * (1f - aim);
        // The sprint pose is blended in last, so it replaces the hip or point offsets instead of
        // adding to them.
        basePos = Vector3.Lerp(basePos, _run.Pos, runness);
        baseRot = Quaternion.Slerp(baseRot, _run.Rot, runness);

        // -- on top of the pose -----------------------------------

        // Reload, raise and wall pull.
        ReloadPose(held, _reloadProgress, _reload, ref basePos, ref baseRot);

        if (_raise > 0.001f)
        {
            basePos += new Vector3(0.02f, -0.2f, -0.05f) * _raise;
            baseRot = Quaternion.Euler(40f * _raise, 0f, -15f * _raise) * baseRot;
        }

        if (_wall > 0.001f)
        {
            basePos += new Vector3(0.01f, -0.04f, -0.14f) * _wall;
            baseRot = Quaternion.Euler(20f * _wall, 25f * _wall, 0f) * baseRot;
        }

        basePos += _motionPos + _offset;
        baseRot = Quaternion.Euler(_motionRot) * baseRot;

        // Aiming blends the size from 1 to the aim size. The character's scale is included so
        // every weapon comes out at the same base size.
        float scale = held.Scale * Plugin.XbSize.Value * Mathf.Lerp(1f, _aimSize, aim);

        CrossbowFit.Place(held.Shape, scale, basePos, baseRot, out Vector3 localPos, out Quaternion localRot);

        // Pushed forward when it would fill the near view in front of the camera.
        float push = NearPush(held, localPos, localRot, scale);
        // The pushed depth is also stored in the pose, so the arms follow the weapon forward.
        localPos.z += push;
        basePos.z += push;

        Transform t = held.Clone.transform;
        t.localPosition = localPos;
        t.localRotation = localRot;
        t.localScale = Vector3.one * scale;
        held.Pos = basePos;
        held.Rot = baseRot;
        held.LocalScale = scale;
    }

    /// <summary>
    /// How far the weapon must move forward so that none of its points lies
    /// close in front of the camera's central field of view.
    /// </summary>
    private static float NearPush(Held held, Vector3 localPos, Quaternion localRot, float scale)
    {
        // far is the near plane plus 4 cm, in root units. A point in front of the camera that is
        // closer than this is pushed out to it.
        float far = _nearDesign + 0.04f;
        // halfY and halfX define the box in front of the camera that is checked. Points outside it
        // may stay near without being pushed.
        float halfY = far * _tanV * 1.15f; // 15 % spare
        float halfX = halfY * _aspect;

        float push = 0f;
        if (held.Points != null)
        {
            foreach (Vector3 point in held.Points)
            {
                // Each point is moved into root space in the same way Place places the clone:
                // scaled, rotated, then shifted.
                Vector3 p = localPos + localRot * (point * scale);
                if (p.z < far && Mathf.Abs(p.x) < halfX && Mathf.Abs(p.y) < halfY)
                    push = Mathf.Max(push, far - p.z);
            }
        }
        // Capped at 0.6, so a point close to the camera cannot throw the weapon far forward.
        push = Mathf.Min(push, 0.6f);

        // Rises at once, falls back gradually so that it does not jerk.
        held.ClipPush = push >= held.ClipPush
            ? push
            : Mathf.MoveTowards(held.ClipPush, push, Time.deltaTime * 0.6f);

        // The push falls back at 0.6 per second. For example, dropping from 0.3 to 0 takes half a
        // second.
        return held.ClipPush;
    }

    // -- fire -------------------------------------------------------------

    /// <summary>
    /// The recoil kick and the shake when the crossbow shoots in first person.
    /// </summary>
    internal static void OnShot(ItemDrop.ItemData weapon)
    {
        if (!FpsCamera.Active || !IsCrossbow(weapon)) return;

        float amount = Plugin.VmRecoil.Value;
        if (amount <= 0f) return;

        // Weaker while aiming.
        float standing = 1f - 0.3f * TpsCamera.AimBlend;

        // Like the other kicks, this adds spring velocity. A second shot before the first settles
        // adds on top of it.
        _recoilPosVel += new Vector3(UnityEngine.Random.Range(-0.04f, 0.04f), 0.07f, -0.6f) * amount * standing;
        _recoilRotVel += new Vector3(-58f, UnityEngine.Random.Range(-9f, 9f), UnityEngine.Random.Range(-12f, 12f)) * amount * standing;

        // The shake restarts from full with its phase at zero.
        _shot = 1f;
        _shotTime = 0f;

        // Camera shake.
        float shake = Plugin.VmShotFeel.Value;
        if (shake > 0f) TpsCamera.AddShotShake(0.12f * shake, 0.9f * shake);
    }
}
