/*
 * Tracks one Bow per player in a static dictionary, and Update is expected to run every frame with
 * the current draw amount. On the first drawn frame of a newly held item, Build scans its meshes
 * through Detect and puts a writable copy of each detected mesh onto its renderer. After that,
 * Apply writes the pulled string into that copy each frame. Restore, reached through Update on an
 * item change, through Release or through Cleanup, puts the shared meshes back and destroys the
 * copies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelraVia
{
    /// <summary>
    /// Bend the bow's own string while it is drawn.
    ///
    /// The string is found in the wielded item's meshes by its shape: the
    /// two vertices farthest apart are the tips, vertices close to the line
    /// between them form the string and everything else the limbs. While
    /// the bow is drawn the string vertices are pulled towards the drawing
    /// hand, most at the point nearest the hand, and they spring back when
    /// it is let go.
    /// </summary>
    internal static class BowString
    {
        /// <summary>How far around each tip vertices are averaged, in string lengths.</summary>
        private const float TipBand = 0.015f;
        /// <summary>How far off the segment a vertex may be to count as string, in string lengths.</summary>
        private const float StringRadius = 0.015f;
        /// <summary>
        /// Half-width, in tip-to-tip distances, of the tube around the tip line in which Mean
        /// averages vertices to find the string's direction.
        /// </summary>
        private const float SearchRadius = 0.04f;
        /// <summary>Farthest the hand may pull the string, in string lengths.</summary>
        private const float MaxPull = 0.6f;
        /// <summary>
        /// Draw amount above which the bow counts as drawn; at or below it the gate drops to zero
        /// and no new Bow is built.
        /// </summary>
        private const float DrawnAt = 0.02f;
        /// <summary>
        /// Seconds the gate takes to rise from 0 to 1; at dt 0.02 each frame adds 0.02 / 0.06,
        /// about a third, so it is full after three frames.
        /// </summary>
        private const float GateTime = 0.06f;

        /// <summary>One layer of a bow: its model, its string, and the part of it that bends.</summary>
        private sealed class Target
        {
            public MeshFilter Filter;
            public SkinnedMeshRenderer Skin;
            /// <summary>
            /// Index into Skin.bones whose space the vertices are stored in, or -1 to use the
            /// renderer's own transform.
            /// </summary>
            public int SkinBone;
            /// <summary>
            /// The shared mesh that Restore puts back.
            /// </summary>
            public Mesh Original;
            /// <summary>
            /// The per-bow copy that is assigned to the renderer and rewritten every drawn frame.
            /// </summary>
            public Mesh Mesh;
            public Vector3[] Base;
            /// <summary>
            /// Scratch copy of Base; only the entries listed in Index are ever rewritten, so the
            /// other entries stay equal to Base.
            /// </summary>
            public Vector3[] Work;
            public int[] Index;
            /// <summary>
            /// Parallel to Index: each string vertex's position from A (0) to A + Axis (1), clamped
            /// to that range.
            /// </summary>
            public float[] T;
            public Vector3 A;
            /// <summary>
            /// Vector from one end of the string to the other in mesh space; its magnitude equals
            /// Length.
            /// </summary>
            public Vector3 Axis;
            public float Length;
            /// <summary>
            /// Unit direction from the string towards the limbs, averaged from far-off vertices
            /// near the middle, or zero when Detect found none.
            /// </summary>
            public Vector3 Belly;
            public Bounds Bounds;
            /// <summary>
            /// True while Mesh holds pulled vertices, so the straight Base is written back only
            /// once after release.
            /// </summary>
            public bool Moved;
        }

        private sealed class Bow
        {
            /// <summary>
            /// The item these targets were built from; Update rebuilds when the held item differs
            /// from it.
            /// </summary>
            public GameObject Instance;
            /// <summary>
            /// Finger bones in order: proximal, intermediate, hand, each possibly null; HandPoint
            /// falls back through them in that order.
            /// </summary>
            public Transform[] Fingers;
            public readonly List<Target> Targets = new List<Target>();
            public float Gate;
        }

        /// <summary>
        /// Stays in the dictionary even when no target was found, so an item whose meshes hold no
        /// string is scanned only once.
        /// </summary>
        private static readonly Dictionary<Player, Bow> Bows = new Dictionary<Player, Bow>();
        /// <summary>
        /// Model names already logged, so each bow model's detection result is reported once per
        /// run.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Reused buffer for Cleanup, since the dictionary cannot be changed while it is
        /// enumerated.
        /// </summary>
        private static readonly List<Player> Gone = new List<Player>();

        internal static void Update(Player player, Animator animator, float draw, float dt)
        {
            GameObject item = AimPitch.LeftItem(player);
            Bow bow;
            Bows.TryGetValue(player, out bow);
            if (bow != null && bow.Instance != item)
            {
                Restore(bow);
                Bows.Remove(player);
                bow = null;
            }
            // The old bow is restored before this return, so putting the item away leaves no
            // modified mesh behind.
            if (item == null) return;
            if (bow == null)
            {
                // Nothing is built until the bow is first drawn.
                if (draw <= DrawnAt || !IsBow(player)) return;
                bow = Build(item, animator);
                Bows[player] = bow;
            }
            if (bow.Targets.Count == 0) return;

            // Rising is eased, but falling is immediate, so on release the next Apply writes the
            // straight string back at once.
            bow.Gate = draw > DrawnAt
                ? Mathf.MoveTowards(bow.Gate, 1f, dt / GateTime)
                : 0f;
            Vector3 hand = HandPoint(bow, animator);
            foreach (Target target in bow.Targets) Apply(target, hand, bow.Gate);
        }

        internal static void Release(Player player)
        {
            Bow bow;
            if (!Bows.TryGetValue(player, out bow)) return;
            Restore(bow);
            Bows.Remove(player);
        }

        internal static void Cleanup()
        {
            Gone.Clear();
            foreach (KeyValuePair<Player, Bow> pair in Bows)
            {
                // Both checks use Unity's null comparison, so destroyed players and destroyed
                // items are caught as well as missing ones.
                if (pair.Key == null || pair.Value.Instance == null) Gone.Add(pair.Key);
            }
            foreach (Player player in Gone)
            {
                Restore(Bows[player]);
                Bows.Remove(player);
            }
        }

        private static bool IsBow(Player player)
        {
            // Only the local player's weapon is checked for the Bows skill; any other player's
            // drawn item is treated as a bow.
            if (player != Player.m_localPlayer) return true;
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            return item != null && item.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Bows;
        }

        /// <summary>
        /// Where the string is pulled from: between the fingers of the hand
        /// that draws it, matching the nock even when the hand is slightly
        /// off to the side.
        /// </summary>
        private static Vector3 HandPoint(Bow bow, Animator animator)
        {
            Transform[] bones = bow.Fingers;
            if (bones[0] != null && bones[1] != null)
                return (bones[0].position + bones[1].position) * 0.5f;
            if (bones[0] != null) return bones[0].position;
            if (bones[2] != null) return bones[2].position;
            return animator.transform.position;
        }

        private static Bow Build(GameObject instance, Animator animator)
        {
            Bow bow = new Bow { Instance = instance, Fingers = new Transform[3] };
            if (animator.isHuman)
            {
                // Each slot takes the middle finger bone and falls back to the index finger bone
                // when the rig lacks it.
                bow.Fingers[0] = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal)
                    ?? animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
                bow.Fingers[1] = animator.GetBoneTransform(HumanBodyBones.RightMiddleIntermediate)
                    ?? animator.GetBoneTransform(HumanBodyBones.RightIndexIntermediate);
                bow.Fingers[2] = animator.GetBoneTransform(HumanBodyBones.RightHand);
            }
            // Rigs that are not humanoid, or that have no mapped hand, get the hand by searching
            // the hierarchy by name.
            if (bow.Fingers[2] == null) bow.Fingers[2] = AimPitch.Find(animator.transform, "RightHand");

            List<string> found = new List<string>();
            foreach (MeshFilter filter in instance.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // A MeshFilter without a MeshRenderer is never drawn, so it is skipped.
                if (renderer == null || filter.sharedMesh == null) continue;
                Target target = Detect(filter.sharedMesh, found);
                if (target == null) continue;
                target.Filter = filter;
                // The renderer now shows the copy, which Restore swaps back for the original.
                filter.sharedMesh = target.Mesh;
                bow.Targets.Add(target);
            }
            foreach (SkinnedMeshRenderer skin in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.sharedMesh == null) continue;
                Target target = Detect(skin.sharedMesh, found);
                if (target == null) continue;
                target.Skin = skin;
                target.SkinBone = SkinBone(skin, target);
                skin.sharedMesh = target.Mesh;
                bow.Targets.Add(target);
            }
            string name = instance.name.Replace("(Clone)", "").Trim();
            if (Logged.Add(name))
                Plugin.Log.LogInfo("Bow string " + name + ": "
                    + (found.Count > 0 ? string.Join("; ", found.ToArray()) : "no meshes") + ".");
            return bow;
        }

        /// <summary>Find the string of one mesh.</summary>
        private static Target Detect(Mesh mesh, List<string> found)
        {
            if (!mesh.isReadable)
            {
                found.Add(mesh.name + " cannot be read, the string stays straight");
                return null;
            }
            Vector3[] v = mesh.vertices;
            // Meshes with fewer than 8 vertices are skipped without a log entry.
            if (v.Length < 8) return null;

            Vector3 center = mesh.bounds.center;
            // The vertex farthest from the centre, then the one farthest from it, approximate the
            // two most distant points of the mesh, taken as the tips.
            Vector3 a = Farthest(v, center);
            Vector3 b = Farthest(v, a);
            float length = Vector3.Distance(a, b);
            if (length <= 0.0001f) return null;

            // The extremes may be a vertex sticking out of a tip rather
            // than the tip itself, so average over the tips.
            a = Around(v, a, length * TipBand);
            b = Around(v, b, length * TipBand);
            float around = length * SearchRadius;
            Vector3 a1, b1;
            // Averages the vertices near the tip line in two bands, 28 to 44 percent and 56 to 72
            // percent of the way from a to b, giving two points on the string away from the tips.
            if (!Mean(v, a, b - a, around, 0.28f, 0.44f, out a1)
                || !Mean(v, a, b - a, around, 0.56f, 0.72f, out b1))
            {
                found.Add(mesh.name + " has no straight string between its tips");
                return null;
            }

            // The string the tips mark: the straight line between them.
            Vector3 direction = (b1 - a1).normalized;
            // Projecting the tips onto the line through a1 and b1 puts the ends on the string
            // itself, even when a tip vertex lies off it on a limb.
            Vector3 A = a1 + direction * Vector3.Dot(a - a1, direction);
            Vector3 B = a1 + direction * Vector3.Dot(b - a1, direction);
            Vector3 axis = B - A;
            length = axis.magnitude;

            float band = length * StringRadius;
            List<int> index = new List<int>();
            List<float> t = new List<float>();
            int middle = 0;
            Vector3 belly = Vector3.zero;
            int curved = 0;
            for (int i = 0; i < v.Length; i++)
            {
                float along = Vector3.Dot(v[i] - A, axis) / (length * length);
                Vector3 off = v[i] - (A + axis * along);
                float distance = off.magnitude;
                // A vertex counts as string when it lies within band of the line and from 1
                // percent before A to 1 percent past B; with Length 1 the band is 0.015.
                if (along >= -0.01f && along <= 1.01f && distance < band)
                {
                    index.Add(i);
                    t.Add(Mathf.Clamp01(along));
                    // At least two string vertices between 20 and 80 percent are required, so a
                    // mesh whose only close vertices sit at the tips is rejected.
                    if (along > 0.2f && along < 0.8f) middle++;
                }
                else if (along > 0.35f && along < 0.65f && distance > band * 4f)
                {
                    belly += off;
                    curved++;
                }
            }
            if (middle < 2)
            {
                found.Add(mesh.name + " has no string vertices between its tips");
                return null;
            }

            Mesh copy = Object.Instantiate(mesh);
            copy.name = mesh.name + " (string)";
            Bounds bounds = mesh.bounds;
            // Expand grows the size by the amount given, so each side gains Length * MaxPull, the
            // farthest the string can be pulled.
            bounds.Expand(length * MaxPull * 2f);
            copy.bounds = bounds;
            found.Add(mesh.name + " " + index.Count + " string vertices");
            return new Target
            {
                Original = mesh,
                Mesh = copy,
                Base = v,
                Work = (Vector3[])v.Clone(),
                Index = index.ToArray(),
                T = t.ToArray(),
                A = A,
                Axis = axis,
                Length = length,
                Belly = curved > 0 ? (belly / curved).normalized : Vector3.zero,
                Bounds = bounds,
            };
        }

        /// <summary>
        /// The bone of a skinned bow plane, so the string is written into
        /// the bone's space and follows the bow's own animation.
        /// </summary>
        private static int SkinBone(SkinnedMeshRenderer skin, Target target)
        {
            Transform[] bones = skin.bones;
            if (bones == null || bones.Length == 0) return -1;
            BoneWeight[] weights = target.Original.boneWeights;
            // Takes the first bone weight of the string vertex at the middle of Index, or bone 0
            // when the mesh has no weights for it.
            int bone = weights.Length > target.Index[target.Index.Length / 2]
                ? weights[target.Index[target.Index.Length / 2]].boneIndex0 : 0;
            // A bone without a bind pose cannot be inverted in ToMesh, so such a bone returns -1.
            if (bone < 0 || bone >= bones.Length || bone >= target.Original.bindposes.Length) return -1;
            return bone;
        }

        /// <summary>Move the string along the hand, weighted by where each vertex lies between the tips.</summary>
        private static void Apply(Target target, Vector3 handWorld, float gate)
        {
            if (target.Mesh == null) return;
            // At zero gate the straight vertices are written back only once, and later frames do
            // nothing.
            if (gate <= 0f)
            {
                if (target.Moved)
                {
                    target.Mesh.vertices = target.Base;
                    target.Mesh.bounds = target.Bounds;
                    target.Moved = false;
                }
                return;
            }
            Matrix4x4 toMesh;
            // When the target has neither a filter nor a skin, the mesh is left as it is.
            if (!ToMesh(target, out toMesh)) return;
            Vector3 hand = toMesh.MultiplyPoint3x4(handWorld);

            // The string is only pulled across its own line, never towards
            // the belly of the limbs, and no farther than the longest pull.
            Vector3 direction = target.Axis / target.Length;
            // Where along the string the hand lies, kept between 25 and 75 percent so the bend
            // never peaks right at a tip; a hand level with 90 percent bends at 75 percent.
            float where = Mathf.Clamp(Vector3.Dot(hand - target.A, target.Axis)
                / (target.Length * target.Length), 0.25f, 0.75f);
            Vector3 pull = hand - (target.A + target.Axis * where);
            // Removing the component along the string leaves only the sideways pull.
            pull -= direction * Vector3.Dot(pull, direction);
            if (target.Belly != Vector3.zero)
            {
                float up = Vector3.Dot(pull, target.Belly);
                // Any part of the pull towards the limbs is dropped, while a pull away from them
                // is kept.
                if (up > 0f) pull -= target.Belly * up;
            }
            float reach = target.Length * MaxPull;
            if (pull.magnitude > reach) pull = pull.normalized * reach;
            pull *= gate;

            for (int i = 0; i < target.Index.Length; i++)
            {
                int n = target.Index[i];
                float t = target.T[i];
                // A tent weight that is 1 at the bend point and falls to 0 at each tip; with where
                // 0.5, t 0.25 gets 0.5, and with where 0.75, t 0.9 gets 0.1 / 0.25 = 0.4.
                float side = t < where ? t / where : (1f - t) / (1f - where);
                target.Work[n] = target.Base[n] + pull * side;
            }
            target.Mesh.vertices = target.Work;
            // The bounds are set to the enlarged box from Detect, which covers the string at any
            // pull up to MaxPull.
            target.Mesh.bounds = target.Bounds;
            target.Moved = true;
        }

        /// <summary>Transforms from world space to what the mesh is stored in.</summary>
        private static bool ToMesh(Target target, out Matrix4x4 toMesh)
        {
            if (target.Filter != null)
            {
                toMesh = target.Filter.transform.worldToLocalMatrix;
                return true;
            }
            if (target.Skin != null)
            {
                Transform[] bones = target.Skin.bones;
                if (target.SkinBone >= 0 && target.SkinBone < bones.Length && bones[target.SkinBone] != null)
                    toMesh = (bones[target.SkinBone].localToWorldMatrix
                        * target.Original.bindposes[target.SkinBone]).inverse;
                else toMesh = target.Skin.transform.worldToLocalMatrix;
                return true;
            }
            toMesh = Matrix4x4.identity;
            return false;
        }

        private static void Restore(Bow bow)
        {
            foreach (Target target in bow.Targets)
            {
                // The original goes back only if the renderer still shows this copy, so a mesh
                // assigned there since is left in place.
                if (target.Filter != null && target.Filter.sharedMesh == target.Mesh)
                    target.Filter.sharedMesh = target.Original;
                if (target.Skin != null && target.Skin.sharedMesh == target.Mesh)
                    target.Skin.sharedMesh = target.Original;
                if (target.Mesh != null) Object.Destroy(target.Mesh);
            }
            bow.Targets.Clear();
        }

        private static Vector3 Farthest(Vector3[] v, Vector3 from)
        {
            Vector3 best = from;
            // Starting below zero makes the first vertex always replace from; an empty array
            // returns from itself.
            float far = -1f;
            foreach (Vector3 p in v)
            {
                float d = (p - from).sqrMagnitude;
                if (d > far) { far = d; best = p; }
            }
            return best;
        }

        private static Vector3 Around(Vector3[] v, Vector3 point, float radius)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            float squared = radius * radius;
            foreach (Vector3 p in v) if ((p - point).sqrMagnitude <= squared) { sum += p; n++; }
            // With no vertex inside the radius, the point is returned unchanged.
            return n > 0 ? sum / n : point;
        }

        private static bool Mean(Vector3[] v, Vector3 a, Vector3 axis, float radius, float from, float to, out Vector3 mean)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            float lengthSquared = axis.sqrMagnitude;
            foreach (Vector3 p in v)
            {
                float along = Vector3.Dot(p - a, axis) / lengthSquared;
                if (along < from || along > to) continue;
                // Vertices are skipped unless they lie strictly within radius of the line.
                if ((p - (a + axis * along)).magnitude >= radius) continue;
                sum += p;
                n++;
            }
            mean = n > 0 ? sum / n : Vector3.zero;
            // False when the band holds no vertex near the line, which Detect reports as having no
            // straight string.
            return n > 0;
        }
    }
}
