/*
 * Builds a copy of the player's model under the viewmodel transform and poses it so the arms hold
 * the weapon in first person. Update hides the copy when arms are off, nothing is held or the
 * player is dodging. It rebuilds the copy through Build whenever the signature of the body mesh
 * and chest pieces changes, and remembers a signature that failed so it is not retried on every
 * call. Build clones the model root, pairs source and copy transforms, and looks up the humanoid
 * bones. Pose copies the live bone pose, turns the copy into the chest frame, aims both hands,
 * moves the copy forward if a hand is out of reach, and solves each arm as a two-bone chain.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelraVia
{
    // First person arms: a copy of the player model that keeps the chest copies worn over it.
    internal static class ArmsRig
    {
        /// <summary>
        /// Finger curl amounts for each hand, multiplied by CurlShare before they go to
        /// CrossbowFit.Curl.
        /// </summary>
        private const float RightCurl = 30f;
        private const float LeftCurl = 25f;
        /// <summary>
        /// Collapse scales the hips by this and each upper arm by its inverse, so with 0.01 the
        /// hips shrink to 1% and each upper arm is scaled by 100.
        /// </summary>
        private const float Squash = 0.01f;

        /// <summary>
        /// Offset is added to where the chest lands under the viewmodel. RightShift and LeftShift
        /// go unchanged to CrossbowFit.Hands.
        /// </summary>
        internal static Vector3 Offset;
        internal static Vector3 RightShift;
        internal static Vector3 LeftShift;

        /// <summary>
        /// Blend weight for pulling the left hand toward LeftReloadGrip, clamped to 0..1 in Pose.
        /// At or below 0.001 the blend is skipped.
        /// </summary>
        internal static float LeftReload = 0f;
        internal static Vector3 LeftReloadGrip;

        // How much of the finger curl is used.
        internal static float CurlShare = 1f;
        /// <summary>
        /// Directions used to build the left hand's reload rotation. The palm direction is made
        /// perpendicular to the fingers, and if the two are parallel the reload blend is skipped.
        /// </summary>
        internal static Vector3 LeftReloadFingers = Vector3.forward;
        internal static Vector3 LeftReloadPalm = Vector3.up;

        /// <summary>
        /// Point in viewmodel space where the source chest bone is placed.
        /// </summary>
        private static readonly Vector3 ChestSpot = new Vector3(0f, -0.34f, -0.15f);
        /// <summary>
        /// Elbow bend hints for Solve: only the part of the hint across the shoulder-to-target line
        /// is used, so the right elbow bends out right and down and the left one out left.
        /// </summary>
        private static readonly Vector3 RightHint = new Vector3(0.75f, -1f, -0.25f);
        private static readonly Vector3 LeftHint = new Vector3(-0.4f, -1f, 0.05f);

        /// <summary>
        /// Bone copies for one arm, filled by Fill, and the hand target that Aim sets on each pose.
        /// Fingers holds only the finger bones that were found.
        /// </summary>
        private sealed class Arm
        {
            public Transform Upper;
            public Transform Lower;
            public Transform Hand;
            public Transform[] Fingers;
            public bool Show;
            public Vector3 Target;
            public Quaternion TargetRot;
            public Vector3 Hint;
        }

        /// <summary>
        /// Both arms are reused across rebuilds. Fill overwrites their bone fields each time.
        /// </summary>
        private static readonly Arm Left = new Arm();
        private static readonly Arm Right = new Arm();

        /// <summary>
        /// _signature is the signature of the last Build attempt. _failed with _failSignature
        /// blocks further Build calls until the signature changes.
        /// </summary>
        private static GameObject _rig;
        private static int _signature;
        private static bool _failed;
        private static int _failSignature;

        /// <summary>
        /// Parallel arrays: _dst[i] is the copy of _src[i], and Pose copies local transforms index
        /// by index.
        /// </summary>
        private static Transform _srcRoot;
        private static Transform[] _src;
        private static Transform[] _dst;

        /// <summary>
        /// The _s fields are bones on the live body, read only for their world positions. _head and
        /// _hips are bones on the copy.
        /// </summary>
        private static Transform _sChest;
        private static Transform _sNeck;
        private static Transform _sLeftUpper;
        private static Transform _sRightUpper;
        private static Transform _sRightHand;
        private static Transform _sRightMiddle;
        private static Transform _head;
        private static Transform _hips;

        /// <summary>
        /// Clearing the references makes the next Update see no rig and go through Build. The bone
        /// fields are left alone and are replaced by the next successful Build.
        /// </summary>
        internal static void DestroyRig()
        {
            if (_rig != null) Object.Destroy(_rig);
            _rig = null;
            _src = null;
            _dst = null;
        }

        private static void Hide()
        {
            if (_rig != null && _rig.activeSelf) _rig.SetActive(false);
        }

        /// <summary>
        /// Hashes the body mesh id and each chest piece id in list order. Example: mesh id 5 and
        /// one piece id 7 give (23*31+5)*31+7 = 22265. Changing armor changes the ids and so forces
        /// a rebuild.
        /// </summary>
        private static int Signature(VisEquipment vis)
        {
            int sig = 23;
            SkinnedMeshRenderer body = vis.m_bodyModel;
            sig = sig * 31 + (body.sharedMesh == null ? 0 : body.sharedMesh.GetInstanceID());
            List<GameObject> list = Viewmodel.ChestInstances(vis);
            if (list != null)
            {
                foreach (GameObject c in list) sig = sig * 31 + (c == null ? 0 : c.GetInstanceID());
            }
            return sig;
        }

        /// <summary>
        /// vm is the viewmodel transform the copy is parented to, and main is the held item whose
        /// shape and pose the hands follow.
        /// </summary>
        internal static void Update(Player player, Transform vm, Held main)
        {
            if (!Plugin.VmArms.Value || main == null || main.Shape == null || player.InDodge())
            {
                Hide();
                return;
            }
            VisEquipment vis = player.GetVisEquipment();
            if (vis == null || vis.m_bodyModel == null)
            {
                Hide();
                return;
            }

            int sig = Signature(vis);
            if (_rig == null || sig != _signature)
            {
                // This signature has already failed, so the rig stays hidden instead of being
                // rebuilt again.
                if (_failed && sig == _failSignature)
                {
                    Hide();
                    return;
                }
                if (!Build(vis, sig))
                {
                    _failed = true;
                    _failSignature = sig;
                    DestroyRig();
                    return;
                }
                _failed = false;
            }

            // An exception while posing turns off arms for this signature, the same as a failed
            // Build.
            try
            {
                // Parenting with worldPositionStays false is enough, because Pose sets the local
                // position, rotation and scale right after.
                if (_rig.transform.parent != vm) _rig.transform.SetParent(vm, false);
                if (!_rig.activeSelf) _rig.SetActive(true);
                Pose(vm, main);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Arms: turned off for this armor after an error: " + e);
                _failed = true;
                _failSignature = sig;
                DestroyRig();
            }
        }

        private static bool Build(VisEquipment vis, int signature)
        {
            // _signature is recorded before any check, so a failure is tied to this signature
            // through _failSignature.
            DestroyRig();
            _signature = signature;
            GameObject rig = null;
            try
            {
                SkinnedMeshRenderer body = vis.m_bodyModel;
                _srcRoot = body.transform.parent;
                if (_srcRoot == null) return false;

                // The animator may sit on the model root or on any child of it. The copy's bones
                // are found through the source animator and the map.
                Animator animator = _srcRoot.GetComponent<Animator>();
                if (animator == null) animator = _srcRoot.GetComponentInChildren<Animator>();
                if (animator == null || !animator.isHuman)
                {
                    Plugin.Log.LogWarning("Arms: the character has no humanoid animator, so first person arms are off.");
                    return false;
                }

                // The copy starts under Viewmodel.Holder, and Update moves it under vm.
                rig = Object.Instantiate(_srcRoot.gameObject, Viewmodel.Holder, false);
                rig.name = "VelraVia Arms";

                // Both arrays come from the same hierarchy in the same traversal order, so equal
                // lengths let index i pair a source with its copy. Any other length aborts.
                Transform[] from = _srcRoot.GetComponentsInChildren<Transform>(true);
                Transform[] to = rig.GetComponentsInChildren<Transform>(true);
                if (from.Length != to.Length)
                {
                    Object.Destroy(rig);
                    return false;
                }
                Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
                for (int i = 0; i < from.Length; i++) map[from[i]] = to[i];

                // Collects every skinned bone and its ancestors up to, but not including, the
                // model root. A bone already in the set ends the climb, because its ancestors were
                // added with it. Only these bones get their pose copied in Pose.
                HashSet<Transform> used = new HashSet<Transform>();
                Transform root = body.rootBone;
                List<Transform> roots = new List<Transform>(body.bones);
                if (root != null) roots.Add(root);
                foreach (Transform b in roots)
                {
                    for (Transform t = b; t != null && t != _srcRoot; t = t.parent)
                    {
                        if (!used.Add(t)) break;
                    }
                }

                List<Transform> srcOut = new List<Transform>();
                List<Transform> dstOut = new List<Transform>();
                foreach (Transform s in used)
                {
                    Transform d;
                    if (!map.TryGetValue(s, out d)) continue;
                    srcOut.Add(s);
                    dstOut.Add(d);
                }
                _src = srcOut.ToArray();
                _dst = dstOut.ToArray();

                // keep holds the copy of the body renderer and the copies of chest skinned and
                // mesh renderers. parts counts only chest renderers newly added. A chest piece
                // outside the model root has no entry in map and is skipped.
                HashSet<Renderer> keep = new HashSet<Renderer>();
                Transform bodyCopy;
                Renderer bodyRenderer;
                if (map.TryGetValue(body.transform, out bodyCopy))
                {
                    bodyRenderer = bodyCopy.GetComponent<Renderer>();
                    if (bodyRenderer != null) keep.Add(bodyRenderer);
                }
                int parts = 0;
                List<GameObject> chest = Viewmodel.ChestInstances(vis);
                if (chest != null)
                {
                    foreach (GameObject piece in chest)
                    {
                        if (piece == null) continue;
                        foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
                        {
                            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                            if (!map.TryGetValue(r.transform, out Transform d)) continue;
                            Renderer copyRenderer = d.GetComponent<Renderer>();
                            if (copyRenderer != null && keep.Add(copyRenderer)) parts++;
                        }
                    }
                }
                if (keep.Count == 0)
                {
                    Object.Destroy(rig);
                    return false;
                }

                // The kept renderers are passed to Viewmodel.Strip, and every renderer still in
                // the copy is then enabled.
                Viewmodel.Strip(rig, null, false, keep);
                Viewmodel.SetupRenderers(rig);
                foreach (Renderer renderer in rig.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;

                // The chest falls back from UpperChest to Chest to Spine, and the neck falls back
                // to Head.
                _sChest = Bone(animator, HumanBodyBones.UpperChest, HumanBodyBones.Chest, HumanBodyBones.Spine);
                _sNeck = Bone(animator, HumanBodyBones.Neck, HumanBodyBones.Head, HumanBodyBones.Neck);
                _sLeftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                _sRightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                Transform sLeftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                Transform sRightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                if (_sChest == null || _sNeck == null || _sLeftUpper == null || _sRightUpper == null || sLeftHand == null || sRightHand == null)
                {
                    Plugin.Log.LogWarning("Arms: the character's chest, neck or arm bones are missing, so first person arms are off.");
                    Object.Destroy(rig);
                    return false;
                }
                _sRightHand = sRightHand;
                _sRightMiddle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
                // _head and _hips are copies, so they are null when the bone is missing or not in
                // map.
                _head = Copy(map, animator.GetBoneTransform(HumanBodyBones.Head));
                _hips = Copy(map, animator.GetBoneTransform(HumanBodyBones.Hips));

                Fill(Left, map, animator, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, sLeftHand, CrossbowFit.LeftFingers, LeftHint);
                Fill(Right, map, animator, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, sRightHand, CrossbowFit.RightFingers, RightHint);
                if (Left.Upper == null || Left.Lower == null || Left.Hand == null || Right.Upper == null || Right.Lower == null || Right.Hand == null)
                {
                    Object.Destroy(rig);
                    return false;
                }

                // Collapse shrinks the hips and makes up for it on the upper arms. That only works
                // when both upper arms are below the hips, so otherwise the collapse is dropped.
                if (_hips != null && (!Below(Left.Upper, _hips) || !Below(Right.Upper, _hips))) _hips = null;
                if (_hips == null) Plugin.Log.LogInfo("Arms: the hips bone was not found above the arms, so the chest stays visible.");

                _rig = rig;
                Plugin.Log.LogInfo("Arms: first person arms made from the body and " + parts + " chest armor parts.");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Arms: could not copy the body: " + e);
                if (rig != null) Object.Destroy(rig);
                return false;
            }
        }

        /// <summary>
        /// Returns the first of the three humanoid bones that the animator has.
        /// </summary>
        private static Transform Bone(Animator animator, HumanBodyBones first, HumanBodyBones second, HumanBodyBones third)
        {
            Transform t = animator.GetBoneTransform(first);
            if (t == null) t = animator.GetBoneTransform(second);
            if (t == null) t = animator.GetBoneTransform(third);
            return t;
        }

        /// <summary>
        /// Checks strict ancestry, starting at the parent, so a transform is not Below itself.
        /// </summary>
        private static bool Below(Transform child, Transform ancestor)
        {
            for (Transform t = child.parent; t != null; t = t.parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a source transform to its copy. A null source or one without a copy gives null.
        /// </summary>
        private static Transform Copy(Dictionary<Transform, Transform> map, Transform source)
        {
            Transform t;
            return source != null && map.TryGetValue(source, out t) ? t : null;
        }

        private static void Fill(Arm arm, Dictionary<Transform, Transform> map, Animator animator, HumanBodyBones upper, HumanBodyBones lower, Transform hand, HumanBodyBones[] fingers, Vector3 hint)
        {
            arm.Upper = Copy(map, animator.GetBoneTransform(upper));
            arm.Lower = Copy(map, animator.GetBoneTransform(lower));
            arm.Hand = Copy(map, hand);
            arm.Hint = hint;
            List<Transform> list = new List<Transform>();
            foreach (HumanBodyBones finger in fingers)
            {
                Transform t = Copy(map, animator.GetBoneTransform(finger));
                if (t != null) list.Add(t);
            }
            arm.Fingers = list.ToArray();
        }

        /// <summary>
        /// P and R express a world position or rotation relative to vm. SetR is the inverse of R
        /// and writes a vm-relative rotation back as a world rotation.
        /// </summary>
        private static Vector3 P(Transform vm, Transform t)
        {
            return vm.InverseTransformPoint(t.position);
        }

        private static Quaternion R(Transform vm, Transform t)
        {
            return Quaternion.Inverse(vm.rotation) * t.rotation;
        }

        private static void SetR(Transform vm, Transform t, Quaternion q)
        {
            t.rotation = vm.rotation * q;
        }

        /// <summary>
        /// up runs from chest to neck and across runs from the left to the right shoulder. With up
        /// (0,1,0) and across (1,0,0), back is (0,0,1). Shoulders in line with the neck give
        /// identity.
        /// </summary>
        private static Quaternion ChestFrame(Vector3 chest, Vector3 neck, Vector3 left, Vector3 right)
        {
            Vector3 up = (neck - chest).normalized;
            Vector3 across = (right - left).normalized;
            Vector3 back = Vector3.Cross(across, up);
            if (back.sqrMagnitude < 1e-6f || up.sqrMagnitude < 1e-6f) return Quaternion.identity;
            return Quaternion.LookRotation(back.normalized, up);
        }

        private static void Pose(Transform vm, Held held)
        {
            // Start from the body's own pose, from the chest up.
            for (int i = 0; i < _src.Length; i++)
            {
                Transform s = _src[i];
                Transform d = _dst[i];
                if (s == null || d == null) continue;
                d.localPosition = s.localPosition;
                d.localRotation = s.localRotation;
                d.localScale = s.localScale;
            }

            // The game turns the whole body with the camera, so the chest is not upright on
            // screen. Keep its own sideways and up as they are and set its forward to world up,
            // which is what you see.
            Quaternion frame = ChestFrame(_sChest.position, _sNeck.position, _sLeftUpper.position, _sRightUpper.position);
            // Rotating by map turns the chest's frame to line up with the viewmodel's axes.
            Quaternion map = Quaternion.Inverse(frame);

            // Put the copy back under the hands in this frame, facing the way the weapon points.
            Transform rt = _rig.transform;
            // Size is the mean absolute lossy scale, at least 0.0001. For example, (2,-2,2) gives
            // 2.
            Vector3 scale = _srcRoot.lossyScale;
            float size = Mathf.Max(0.0001f, (Mathf.Abs(scale.x) + Mathf.Abs(scale.y) + Mathf.Abs(scale.z)) / 3f);
            rt.localScale = Vector3.one * size;
            // The root's offset from the chest is rotated into the chest frame, so the chest bone
            // ends up at ChestSpot plus Offset.
            rt.localRotation = map * _srcRoot.rotation;
            rt.localPosition = ChestSpot + Offset + map * (_srcRoot.position - _sChest.position);

            // The copy's head is scaled nearly to zero so it does not block the view.
            if (_head != null) _head.localScale = Vector3.one * 0.0001f;

            // On the crossbow both hands sit where the body gives them, and the shift slides
            // them along its two axes to their grips.
            float grip = _sRightMiddle != null ? 0.55f * (_sRightMiddle.position - _sRightHand.position).magnitude : 0.045f * size;
            float width = 0.018f * size;
            HandPose left, right;
            CrossbowFit.Hands(held.Shape, held.LocalScale, grip, width, RightShift, LeftShift, out right, out left);
            // The gripped point steps back from LeftReloadGrip by grip along the fingers and by
            // width across the palm. The hand then faces the palm direction with the fingers as
            // up, blended by amount, so 0.5 goes halfway.
            if (LeftReload > 0.001f)
            {
                Vector3 axis = LeftReloadFingers.normalized;
                Vector3 across = LeftReloadPalm - Vector3.Dot(LeftReloadPalm, axis) * axis;
                if (across.sqrMagnitude > 1e-6f)
                {
                    across.Normalize();
                    float amount = Mathf.Clamp01(LeftReload);
                    Vector3 gripped = LeftReloadGrip - axis * grip - across * width;
                    left.Pos = Vector3.Lerp(left.Pos, gripped, amount);
                    left.Rot = Quaternion.Slerp(left.Rot, Quaternion.LookRotation(across, axis), amount);
                }
            }
            // Targets must be set before Reach reads them.
            Aim(Right, held, right);
            Aim(Left, held, left);

            // The overshoots of the hands are averaged, capped at 0.3, and added to the copy. If
            // only the left hand is 0.1 out of reach, the copy moves 0.1 toward it.
            Vector3 move = Vector3.zero;
            int hits = 0;
            Reach(vm, Left, ref move, ref hits);
            Reach(vm, Right, ref move, ref hits);
            if (hits > 0)
            {
                move /= hits;
                if (move.magnitude > 0.3f) move = move.normalized * 0.3f;
                rt.localPosition += move;
            }

            // Solve runs after the move so it reads the shifted bone positions. Collapse runs last
            // and keeps the upper arms' world pose, so the solved arms stay put.
            Solve(vm, Left);
            Solve(vm, Right);
            CrossbowFit.Curl(Right.Hand, Right.Fingers, RightCurl * CurlShare);
            CrossbowFit.Curl(Left.Hand, Left.Fingers, LeftCurl * CurlShare);
            Collapse();
        }

        /// <summary>
        /// The hand target position is taken into camera space through CrossbowFit.ToCamera. The
        /// target rotation is the held rotation with the hand's own rotation applied.
        /// </summary>
        private static void Aim(Arm arm, Held held, HandPose pose)
        {
            arm.Show = true;
            arm.Target = CrossbowFit.ToCamera(held.Shape, held.LocalScale, held.Pos, held.Rot, pose.Pos);
            arm.TargetRot = held.Rot * pose.Rot;
        }

        // Shrink the body from the hips into the point between the shoulders. The upper arms
        // keep their place, turn and size, so the arms and the chest armor worn with them stay.
        private static void Collapse()
        {
            // The upper arms' world pose is saved first, because moving and scaling the hips
            // carries them along.
            if (_hips == null) return;
            Vector3 lp = Left.Upper.position;
            Vector3 rp = Right.Upper.position;
            Quaternion lr = Left.Upper.rotation;
            Quaternion rr = Right.Upper.rotation;
            _hips.localScale = _hips.localScale * Squash;
            _hips.position = (lp + rp) * 0.5f;
            Left.Upper.localScale = Left.Upper.localScale / Squash;
            Right.Upper.localScale = Right.Upper.localScale / Squash;
            Left.Upper.position = lp;
            Right.Upper.position = rp;
            Left.Upper.rotation = lr;
            Right.Upper.rotation = rr;
        }

        /// <summary>
        /// An arm may reach 97% of its upper plus lower length. With length 0.6 and a target 0.65
        /// away, over is 0.068 along the reach direction.
        /// </summary>
        private static void Reach(Transform vm, Arm arm, ref Vector3 shift, ref int count)
        {
            if (!arm.Show) return;
            Vector3 u = P(vm, arm.Upper);
            float length = Vector3.Distance(u, P(vm, arm.Lower)) + Vector3.Distance(P(vm, arm.Lower), P(vm, arm.Hand));
            Vector3 reach = arm.Target - u;
            float over = reach.magnitude - 0.97f * length;
            if (over > 0f)
            {
                shift += reach.normalized * over;
                count++;
            }
        }

        private static void Solve(Transform vm, Arm arm)
        {
            // A hidden arm is shrunk from the shoulder instead of being solved.
            if (!arm.Show)
            {
                arm.Upper.localScale = Vector3.one * 0.0001f;
                return;
            }
            Vector3 a = P(vm, arm.Upper);
            Vector3 b = P(vm, arm.Lower);
            Vector3 h = P(vm, arm.Hand);
            float up = (b - a).magnitude;
            float lo = (h - b).magnitude;
            Vector3 target = arm.Target - a;
            float reach = target.magnitude;
            // A zero-length bone or a target on the shoulder leaves the arm as copied.
            if (up < 0.0001f || lo < 0.0001f || reach < 0.0001f) return;

            Vector3 dir = target / reach;
            // The reach is clamped so the triangle can close. along is how far the elbow sits
            // along the reach line, and across is how far it sits out from it. With up 0.3, lo 0.3
            // and reach 0.4, along is 0.2 and across is about 0.224.
            reach = Mathf.Clamp(reach, Mathf.Abs(up - lo) + 0.001f, (up + lo) * 0.999f);
            float along = (up * up - lo * lo + reach * reach) / (2f * reach);
            float across = Mathf.Sqrt(Mathf.Max(0f, up * up - along * along));
            Vector3 bend = arm.Hint - Vector3.Dot(arm.Hint, dir) * dir;
            // A hint parallel to the reach line leaves nothing to bend toward, so a direction
            // perpendicular to forward is used instead.
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.Cross(dir, Vector3.forward);
            bend.Normalize();

            Vector3 pole = a + dir * along + bend * across;
            Vector3 goal = a + dir * reach;

            // The upper arm is turned so the elbow lands on the pole. Lower and hand are then read
            // again, because they moved with it, before the forearm is turned to the goal.
            SetR(vm, arm.Upper, Quaternion.FromToRotation(b - a, pole - a) * R(vm, arm.Upper));
            b = P(vm, arm.Lower);
            h = P(vm, arm.Hand);
            SetR(vm, arm.Lower, Quaternion.FromToRotation(h - b, goal - b) * R(vm, arm.Lower));

            SetR(vm, arm.Hand, arm.TargetRot);
            Vector3 gap = arm.Target - P(vm, arm.Hand);
            // The hand snaps onto the target only within 0.04 of it, the square root of 0.0016.
            // Beyond that it stays where the clamped chain left it.
            if (gap.sqrMagnitude < 0.0016f) arm.Hand.position = vm.TransformPoint(arm.Target);
        }
    }
}
