using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelraVia
{
    // Crossbow in-hand pose. Every known crossbow model has its mesh measurements in a table, in a canonical frame:
    // rail and underside heights, stock ends, limbs, width and the forestock grip. An unknown model gets an estimate
    // from its bounds, and one that stands taller than it is wide is read as rolled 90 degrees.
    // The right hand grips the rail under the sight and the left hand supports the forestock, each placed by a
    // two-bone arm solve.
    internal static class CrossbowFit
    {
        /// <summary>
        /// Keyed by prefab name, matched ignoring case. A later Add under the same name overwrites
        /// the earlier row.
        /// </summary>
        private static readonly Dictionary<string, CrossbowShape> Table =
            new Dictionary<string, CrossbowShape>(StringComparer.OrdinalIgnoreCase);

        // The four fingers, each from the proximal bone to the distal one.
        internal static readonly HumanBodyBones[] LeftFingers = {
            HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
            HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
            HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
            HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal,
        };

        /// <summary>
        /// Same order as LeftFingers: index, middle, ring, little, each proximal to distal.
        /// </summary>
        internal static readonly HumanBodyBones[] RightFingers = {
            HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
            HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
            HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
            HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal,
        };

        /// <summary>
        /// The table is complete once this constructor has run. Skins that share a mesh repeat the
        /// same row under each of their names.
        /// </summary>
        static CrossbowFit()
        {
            // yaw, roll, mid, rail, under, rear, front, limbs, width, foreZ, foreY - canonical mesh frame.
            Add("CrossbowArbalest", -0.001f, 0, 0.000f, 0.075f, -0.049f, -0.979f, 0.717f, 0.269f, 1.268f, 0.199f, -0.045f);
            Add("CrossbowGold", -1.165f, 0, -0.019f, 0.046f, -0.078f, -0.977f, 0.733f, 0.285f, 1.394f, 0.215f, -0.074f);
            Add("CrossbowGold_BloodLightning", -1.165f, 0, -0.019f, 0.046f, -0.078f, -0.977f, 0.733f, 0.285f, 1.394f, 0.215f, -0.074f);
            Add("CrossbowGold_FrostFire", -1.165f, 0, -0.019f, 0.046f, -0.078f, -0.977f, 0.733f, 0.285f, 1.394f, 0.215f, -0.074f);
            Add("CrossbowRipper", 0.013f, 0, 0.000f, 0.043f, -0.077f, -0.977f, 0.879f, 0.209f, 1.413f, 0.289f, -0.077f);
            Add("CrossbowRipperBlood", 0.004f, 0, 0.000f, 0.070f, -0.078f, -0.977f, 0.879f, 0.209f, 1.413f, 0.289f, -0.050f);
            Add("CrossbowRipperLightning", 0.000f, 0, 0.000f, 0.041f, -0.079f, -0.977f, 0.729f, 0.222f, 1.303f, 0.152f, -0.079f);
            Add("CrossbowRipperNature", 0.078f, 0, 0.000f, 0.041f, -0.079f, -0.977f, 0.808f, 0.293f, 1.414f, 0.223f, -0.079f);

            Add("VAArbalistBronze", -0.001f, 0, 0.000f, 0.075f, -0.049f, -0.979f, 0.717f, 0.269f, 1.268f, 0.199f, -0.045f);
            Add("VACrossbowBlackmetal", -3.062f, 0, 0.005f, 0.041f, -0.107f, -0.733f, 0.535f, 0.080f, 1.009f, 0.250f, -0.079f);
            Add("VACrossbowBronze", -0.072f, 0, -0.011f, 0.047f, -0.064f, -0.728f, 0.617f, 0.090f, 1.002f, 0.250f, -0.044f);
            Add("VACrossbowElder", 0.226f, 0, -0.007f, 0.045f, -0.067f, -0.728f, 0.495f, 0.035f, 0.867f, 0.250f, -0.075f);
            Add("VACrossbowIron", 4.619f, 0, -0.010f, 0.060f, -0.076f, -0.748f, 0.650f, 0.179f, 1.007f, 0.250f, -0.060f);
            Add("VACrossbowModer", -0.195f, 0, -0.012f, 0.046f, -0.066f, -0.787f, 0.600f, 0.208f, 0.799f, 0.288f, -0.046f);
            // The only row with a 90 degree roll, so this model skips the bounds-based roll guess
            // in Get.
            Add("VACrossbowModerNew", 0.150f, 90, -0.003f, 0.062f, -0.074f, -0.786f, 0.572f, 0.145f, 1.418f, 0.250f, -0.058f);
            Add("VACrossbowSilver", 0.013f, 0, -0.008f, 0.097f, 0.050f, -0.759f, 0.540f, 0.184f, 1.363f, 0.264f, 0.055f);
            Add("VACrossbowWood", -0.339f, 0, -0.008f, 0.054f, -0.030f, -0.520f, 0.514f, 0.187f, 1.394f, 0.267f, -0.018f);

            Add("CrossbowDemonHunter_DO", 0.001f, 0, 0f, 0.212f, -0.059f, -1.016f, 1.013f, 0.238f, 0.196f, 0.168f, 0.092f);
            Add("CrossbowEvoCoreAshlandsBlood_DO", 0.005f, 0, 0f, 0.082f, -0.021f, -1.09f, 0.926f, 0.112f, 1.498f, 0.250f, -0.038f);
            Add("CrossbowEvoCoreAshlandsLightning_DO", 0.005f, 0, 0f, 0.082f, -0.021f, -1.09f, 0.926f, 0.112f, 1.498f, 0.250f, -0.038f);
            Add("CrossbowEvoCoreAshlandsNature_DO", 0.005f, 0, 0f, 0.082f, -0.021f, -1.09f, 0.926f, 0.112f, 1.498f, 0.250f, -0.038f);
            Add("CrossbowEvoCoreBlackforest_DO", 0.003f, 0, 0f, 0.081f, -0.019f, -1.09f, 0.784f, 0.193f, 1.231f, 0.273f, -0.039f);
            Add("CrossbowEvoCoreMistlands_DO", 0.005f, 0, 0f, 0.082f, -0.021f, -1.09f, 0.926f, 0.112f, 1.498f, 0.250f, -0.038f);
            Add("CrossbowEvoCoreMountain_DO", 0.002f, 0, 0f, 0.082f, -0.021f, -1.09f, 0.926f, 0.191f, 1.23f, 0.271f, -0.038f);
            Add("CrossbowEvoCorePlains_DO", 0.002f, 0, 0f, 0.082f, -0.021f, -1.09f, 0.926f, 0.207f, 1.334f, 0.287f, -0.038f);
            Add("CrossbowEvoCoreSwamp_DO", 0.007f, 0, 0f, 0.078f, -0.021f, -1.09f, 0.859f, 0.192f, 1.23f, 0.272f, -0.042f);
            Add("CrossbowEvoRenegadeAshlandsFrost_DO", 0.023f, 0, 0f, 0.040f, -0.040f, -1.046f, 0.777f, 0.169f, 1.603f, 0.250f, -0.040f);
            Add("CrossbowEvoRenegadeAshlandsSpirit_DO", 0.023f, 0, 0f, 0.040f, -0.040f, -1.046f, 0.777f, 0.169f, 1.603f, 0.250f, -0.040f);
            Add("CrossbowEvoRenegadeBlackforest_DO", 0.036f, 0, 0f, 0.121f, 0.057f, -0.905f, 0.516f, 0.424f, 1.532f, 0.250f, 0.061f);
            Add("CrossbowEvoRenegadeMistlands_DO", 0.023f, 0, 0f, 0.040f, -0.040f, -1.046f, 0.777f, 0.169f, 1.603f, 0.250f, -0.040f);
            Add("CrossbowEvoRenegadeMountain_DO", 0.024f, 0, 0f, 0.121f, 0.057f, -0.981f, 0.519f, 0.424f, 1.528f, 0.250f, 0.061f);
            Add("CrossbowEvoRenegadePlains_DO", 0.003f, 0, 0f, 0.121f, 0.057f, -0.980f, 0.725f, 0.426f, 1.534f, 0.250f, 0.061f);
            Add("CrossbowEvoRenegadeSwamp_DO", 0.024f, 0, 0f, 0.121f, 0.057f, -0.981f, 0.519f, 0.424f, 1.528f, 0.250f, 0.061f);
        }

        /// <summary>
        /// Yaw under 0.5 in magnitude snaps to 0, so -0.001 becomes 0 while -1.165 is kept. Under
        /// and ForeY are capped to sit at least 0.03 below the rail, so with rail 0.04 an under of
        /// 0.02 would become 0.01.
        /// </summary>
        private static void Add(string name, float yaw, float roll, float mid, float rail, float under, float rear,
            float front, float limbs, float width, float foreZ, float foreY)
        {
            Table[name] = new CrossbowShape {
                Name = name, Yaw = Mathf.Abs(yaw) < 0.5f ? 0f : yaw, Roll = roll, Mid = mid, Rail = rail,
                Under = Mathf.Min(under, rail - 0.03f), Rear = rear, Front = front, Limbs = limbs, Width = width,
                ForeZ = foreZ, ForeY = Mathf.Min(foreY, rail - 0.03f), Measured = true,
            };
        }

        /// <summary>
        /// Null-safe, and case-insensitive like the table.
        /// </summary>
        internal static bool Known(string name) { return name != null && Table.ContainsKey(name); }

        internal static CrossbowShape Get(string name, Bounds bounds)
        {
            CrossbowShape shape;
            // A measured row wins over any bounds estimate.
            if (name != null && Table.TryGetValue(name, out shape)) { return shape.Copy(); }
            shape = new CrossbowShape { Name = name };
            Vector3 size = bounds.size;
            // Both conditions must hold, so a small model never counts as rolled. For example,
            // size (0.3, 0.9, 1.2) counts as rolled and is read as (0.9, 0.3, 1.2).
            if (size.y > size.x * 1.5f && size.y > 0.6f) { // a rolled model if the table ever misses it
                shape.Roll = 90f;
                size = new Vector3(size.y, size.x, size.z);
            }
            // The center is turned back by the same roll, as ToCanon turns the mesh, so it matches the swapped size.
            Vector3 center = Quaternion.Euler(0f, 0f, -shape.Roll) * bounds.center;
            shape.Mid = 0f;
            // The top of the bounds, held to 0.03..0.12, the band the measured rails fall in.
            shape.Rail = Mathf.Clamp(center.y + size.y * 0.5f, 0.03f, 0.12f);
            // 0.11 below the rail keeps the 0.03 gap that Add enforces for measured rows.
            shape.Under = shape.Rail - 0.11f;
            shape.Rear = center.z - size.z * 0.5f;
            shape.Front = center.z + size.z * 0.5f;
            shape.Width = size.x;
            // The limbs sit 35% of Front back from the front end, and never closer than 0.1. Front
            // 0.7 gives 0.455. Front 0.1 gives 0.065, which is raised to 0.1.
            shape.Limbs = Mathf.Max(0.1f, shape.Front - 0.35f * Mathf.Max(0.1f, shape.Front));
            // Limbs 0.455 gives a ForeZ of 0.2275.
            shape.ForeZ = Mathf.Clamp(shape.Limbs * 0.5f, 0.14f, 0.4f);
            shape.ForeY = shape.Under;
            return shape;
        }

        // The pose rotated to canonical, with the local offset taken about the scaled sight.
        internal static void Place(CrossbowShape shape, float scale, Vector3 pos, Quaternion rot,
            out Vector3 localPos, out Quaternion localRot)
        {
            localRot = rot * shape.ToCanon;
            // The offset is chosen so the scaled sight lands exactly on pos.
            localPos = pos - rot * (shape.Sight * scale);
        }

        internal static Vector3 ToCamera(CrossbowShape shape, float scale, Vector3 pos, Quaternion rot, Vector3 canon)
        {
            // Feeding shape.Sight * scale as canon returns pos, which makes this the inverse of
            // the offset in Place.
            return pos + rot * (canon - shape.Sight * scale);
        }

        // What the hands hold, in pieces-transform coordinates: positions plus the pose rotation to wear them with.
        internal static void Hands(CrossbowShape shape, float scale, float palmReach, float palmDepth, Vector3 rightShift,
            Vector3 leftShift, out HandPose right, out HandPose left)
        {
            float rail = shape.Rail * scale;
            float under = shape.Under * scale;
            // With rail 0.075, under -0.049 and scale 1: spacing = min(0.062, 0.06) = 0.06 and
            // half = min(0.042, 0.035) = 0.035. Middle is 0.013.
            float spacing = Mathf.Clamp((rail - under) * 0.5f, 0.02f, 0.06f);
            float half = Mathf.Clamp(spacing * 0.7f, 0.015f, 0.035f);
            float middle = (rail + under) * 0.5f;
            float slope = 0.35f;

            // Right hand holds the rail under the sight, forearm back toward the shoulder.
            Vector3 fwd = new Vector3(-0.2f, -0.55f, 0.81f).normalized;
            // LookRotation needs forward and up perpendicular, so belly is made square to fwd
            // before use.
            Vector3 belly = Across(new Vector3(-0.9f, slope, 0f), fwd);
            // The wrist sits half a grip plus 6 mm right of the centre line, at least 12 mm below
            // it, and 35 mm behind the sight.
            Vector3 wristR = new Vector3(shape.Mid * scale + half + 0.006f, Mathf.Min(middle, 0f) - 0.012f, -0.035f) + rightShift;
            right.Rot = Quaternion.LookRotation(belly, fwd);
            // Backing off by palm reach and depth puts the palm on the wrist point rather than the
            // hand bone.
            right.Pos = wristR - fwd * palmReach - belly * palmDepth;

            // Left hand supports the forestock at the forestock's own height and reach.
            Vector3 fwdL = new Vector3(0.55f, 0.12f, 0.83f).normalized;
            Vector3 bellyL = Across(new Vector3(0.08f, 1f, 0f), fwdL);
            // The left wrist is centred on Mid, 6 mm under the forestock.
            Vector3 wristL = new Vector3(shape.Mid * scale, shape.ForeY * scale - 0.006f, shape.ForeZ * scale) + leftShift;
            left.Rot = Quaternion.LookRotation(bellyL, fwdL);
            left.Pos = wristL - fwdL * palmReach - bellyL * palmDepth;
        }

        // The part of dir square to axis; falls back to a fixed direction when dir is near-parallel to axis.
        private static Vector3 Across(Vector3 dir, Vector3 axis)
        {
            Vector3 belly = dir - Vector3.Dot(dir, axis) * axis;
            // Cross with right stays valid because the hand directions above are never along x.
            return belly.sqrMagnitude > 1e-8f ? belly.normalized : Vector3.Cross(axis, Vector3.right).normalized;
        }

        // Classic two-bone solve in world space: puts the hand on its target while keeping both bones' length.
        internal static bool TwoBone(Transform upper, Transform lower, Transform hand, Vector3 target, Quaternion targetRot,
            Vector3 hint, bool setRot)
        {
            Vector3 a = upper.position;
            Vector3 b = lower.position;
            Vector3 c = hand.position;
            float len1 = (b - a).magnitude;
            float len2 = (c - b).magnitude;
            Vector3 toTarget = target - a;
            float dist = toTarget.magnitude;
            // Degenerate bones or a target at the shoulder return false and leave every transform
            // untouched.
            if (len1 < 0.0001f || len2 < 0.0001f || dist < 0.0001f) { return false; }

            Vector3 dir = toTarget / dist;
            // Keeps the triangle solvable. The 0.999 stops the arm locking fully straight. With
            // bones 0.3 and 0.25, a target 0.6 away is pulled in to 0.5495.
            dist = Mathf.Clamp(dist, Mathf.Abs(len1 - len2) + 0.001f, (len1 + len2) * 0.999f);
            // Law of cosines: how far along dir the elbow sits. Bones 0.3 and 0.25 with dist 0.5
            // give x = 0.2775 and y ≈ 0.114.
            float x = (len1 * len1 - len2 * len2 + dist * dist) / (2f * dist);
            float y = Mathf.Sqrt(Mathf.Max(0f, len1 * len1 - x * x));
            // Only the hint's part square to dir chooses the bend side. A hint along dir falls
            // back to a fixed side.
            Vector3 side = hint - Vector3.Dot(hint, dir) * dir;
            side = side.sqrMagnitude < 0.000001f ? Vector3.Cross(dir, Vector3.forward).normalized : side.normalized;
            Vector3 elbow = a + dir * x + side * y;
            Vector3 goal = a + dir * dist;

            // Upper goes first. Turning it carries lower and hand, so their positions are read
            // again before the lower bone is aimed.
            upper.rotation = Quaternion.FromToRotation(b - a, elbow - a) * upper.rotation;
            b = lower.position;
            c = hand.position;
            lower.rotation = Quaternion.FromToRotation(c - b, goal - b) * lower.rotation;
            // Set last, in world space, so the arm rotations above cannot disturb it.
            if (setRot) { hand.rotation = targetRot; }
            return true;
        }

        // Curls every given finger bone about the hand's right axis - the whole hand grips the stock.
        internal static void Curl(Transform hand, Transform[] fingers, float degrees)
        {
            // A null hand or list, or a near-zero angle, changes nothing.
            if (hand == null || fingers == null || Mathf.Abs(degrees) < 0.01f) { return; }
            // Read once: the fingers are below the hand, so turning them leaves this axis fixed.
            Vector3 axis = hand.right;
            // The list runs proximal to distal, and each turn carries the bones after it. Each
            // joint bends by degrees relative to the one before it, so a fingertip turns three
            // times as far.
            foreach (Transform t in fingers) {
                if (t != null) { t.rotation = Quaternion.AngleAxis(degrees, axis) * t.rotation; }
            }
        }
    }
}
