/*
 * Bends each player's spine bones toward the camera's vertical aim after animation has posed them,
 * in a handler hooked to GameCamera.LateUpdate, and lowers the animator's look-at weights in a
 * second handler on CharacterAnimEvent.UpdateLookat. A Rig per player caches the bones, their
 * normalized shares and the animator parameters found. Each frame, Bend first undoes last frame's
 * bend, then eases a weight toward the aiming target, saves the unbent pose, pitches the chain and
 * saves the bent pose. Bend writes Rig.LookFade and SoftenLook reads it, which ties the two hooks
 * together. Bend also drives BowString every frame and prunes dead players every ten seconds.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelraVia
{
    /// <summary>
    /// Tilts the player's spine bone chain to match where the camera looks, so an aimed weapon
    /// follows the crosshair up and down. Each bone bends with a weighted share (spine 25%,
    /// chest 35%, upper chest 40%); the head and body look-at is faded while the bend is active
    /// so the two don't fight.
    /// </summary>
    internal static class AimPitch
    {
        /// <summary>
        /// Base and Bent are index-aligned with Bones and Shares, and they have the same length.
        /// </summary>
        private sealed class Rig
        {
            public Animator Animator;
            public CharacterAnimEvent AnimEvent;
            /// <summary>The pitched bones, first to last.</summary>
            public Transform[] Bones;
            /// <summary>Fraction of the total angle each bone takes, in the same order.</summary>
            public float[] Shares;
            /// <summary>Whether the animator has the `bow_aim` bool this cycle reads.</summary>
            public bool HasBowAim;
            /// <summary>Whether the animator has the `drawpercent` float this cycle reads.</summary>
            public bool HasDrawPercent;
            /// <summary>0 weapon not aiming, 1 fully aiming; ease-in/out so nothing snaps.</summary>
            public float Weight;
            /// <summary>How much the look-at weights are faded this frame.</summary>
            public float LookFade;
            /// <summary>Pose right after the animation finished this frame.</summary>
            public Quaternion[] Base;
            /// <summary>Pose right after the pitch rotation.</summary>
            public Quaternion[] Bent;
            /// <summary>Whether a bent pose was saved that can be undone next frame.</summary>
            public bool HasBent;
        }

        /// <summary>
        /// Destroyed players compare equal to null under Unity's object equality, and Cleanup
        /// removes those keys.
        /// </summary>
        private static readonly Dictionary<Player, Rig> Rigs = new Dictionary<Player, Rig>();
        /// <summary>
        /// A reused scratch list, so Cleanup does not remove keys from Rigs while it enumerates it.
        /// </summary>
        private static readonly List<Player> Gone = new List<Player>();

        private const string BowAim = "bow_aim";
        private const string DrawPercent = "drawpercent";
        /// <summary>
        /// Weight moves dt / 0.18 per frame, so 0 to 1 takes 0.18 s; at 60 fps (dt ≈ 0.0167) each
        /// step is about 0.093, roughly 11 frames.
        /// </summary>
        private const float BlendTime = 0.18f;

        /// <summary>
        /// These reflection handles stay null if the field is not found, and LeftItem and LookDir
        /// check for that.
        /// </summary>
        private static FieldInfo _headLookDir;
        private static FieldInfo _visEquipment;
        private static FieldInfo _leftItem;
        private static int _bowAimHash;
        private static int _drawPercentHash;
        /// <summary>
        /// Compared against unscaled time, so cleanup keeps its ten-second interval even when time
        /// scale changes.
        /// </summary>
        private static float _nextCleanup;
        /// <summary>
        /// One flag guards both the missing-bones warning and the bone-list info, so only the first
        /// of them is ever logged.
        /// </summary>
        private static bool _logged;

        internal static void Apply(Harmony harmony)
        {
            _headLookDir = AccessTools.Field(typeof(CharacterAnimEvent), "m_headLookDir");
            _visEquipment = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
            _leftItem = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
            // Hashed once so GetRig can compare them with parameter nameHash, and Bend can read
            // the animator without string lookups.
            _bowAimHash = Animator.StringToHash(BowAim);
            _drawPercentHash = Animator.StringToHash(DrawPercent);
            // Low priority lets other patches on LateUpdate with higher priority run first, so the
            // bend is applied late in the frame.
            Plugin.PatchMethod(harmony, typeof(GameCamera), "LateUpdate",
                typeof(AimPitch), null, nameof(Bend), Priority.Low);
            Plugin.PatchMethod(harmony, typeof(CharacterAnimEvent), "UpdateLookat",
                typeof(AimPitch), null, nameof(SoftenLook), Priority.Normal);
        }

        /// <summary>
        /// Reaches the left-hand item through two private fields. It returns null if either field
        /// was not found or the player has no visual equipment.
        /// </summary>
        internal static GameObject LeftItem(Player player)
        {
            if (_visEquipment == null || _leftItem == null)
            {
                return null;
            }
            VisEquipment vis = _visEquipment.GetValue(player) as VisEquipment;
            return vis != null ? _leftItem.GetValue(vis) as GameObject : null;
        }

        private static void Bend()
        {
            float dt = Time.deltaTime;
            // Runs on the first frame, because _nextCleanup starts at 0, and then once every ten
            // seconds.
            if (Time.unscaledTime >= _nextCleanup)
            {
                _nextCleanup = Time.unscaledTime + 10f;
                Cleanup();
                BowString.Cleanup();
            }
            // The config is read once per frame, not once per player.
            bool enabled = Plugin.Enabled.Value;
            bool on = enabled && Plugin.AimBodyPitch.Value;
            bool stringOn = enabled && Plugin.BowStringPull.Value;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null)
                {
                    continue;
                }
                Rig rig = GetRig(player);
                if (rig == null)
                {
                    continue;
                }
                // Undo must come first. If the animator did not rewrite a bone this frame, it
                // still holds last frame's bend, and pitching it again would stack the angle frame
                // after frame.
                Undo(rig);
                float draw = Draw(player, rig);
                // If the pitch is switched off, the target is 0, so the weight fades out over
                // BlendTime.
                float target = on && IsAimingNow(player, rig) ? 1f : 0f;
                rig.Weight = Mathf.MoveTowards(rig.Weight, target, dt / BlendTime);
                // Reset every frame, so a fade cannot linger once the weight drops or the pitch is
                // off.
                rig.LookFade = 0f;
                if (rig.Weight > 0.001f)
                {
                    // Smoothstep 3w² − 2w³: w = 0.25 gives 0.156, w = 0.5 gives 0.5, and w = 1
                    // gives 1, so the bend starts and ends gently.
                    float eased = rig.Weight * rig.Weight * (3f - 2f * rig.Weight);
                    SaveBase(rig);
                    // With the pitch off but the weight still above zero, no rotation is applied,
                    // so Base and Bent match and Undo restores the same pose.
                    if (on)
                    {
                        Pitch(player, rig, eased);
                        // The look-at gives way as far as the torso is bent.
                        rig.LookFade = rig.Weight;
                    }
                    // Records the pose this frame leaves, so that the next Undo can tell whether
                    // the animation overwrote it.
                    SaveBent(rig);
                }
                // The string follows the draw even when the body pitch is off.
                if (stringOn)
                {
                    BowString.Update(player, rig.Animator, draw, dt);
                }
                else
                {
                    BowString.Release(player);
                }
            }
        }

        /// <summary>0 fully released to 1 fully drawn, wherever the clip is mid-way through.</summary>
        private static float Draw(Player player, Rig rig)
        {
            if (rig.HasDrawPercent)
            {
                return Mathf.Clamp01(rig.Animator.GetFloat(_drawPercentHash));
            }
            // No parameter to read; only the local player's draw is known.
            return player == Player.m_localPlayer ? Mathf.Clamp01(player.GetAttackDrawPercentage()) : 0f;
        }

        private static void Pitch(Player player, Rig rig, float weight)
        {
            Vector3 look = LookDir(player, rig);
            // A zero vector from LookDir, meaning no eye and no readable head-look field, skips
            // the bend.
            if (look.sqrMagnitude < 0.01f)
            {
                return;
            }
            float limit = Plugin.AimPitchLimit.Value;
            // The arcsine of the normalized y gives the elevation. For example, y = 0.5 gives 30°;
            // with a limit of 45, strength 1 and weight 1 that stays 30°, and a bone with share
            // 0.25 turns 7.5°.
            float angle = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(look.normalized.y, -1f, 1f)) * Mathf.Rad2Deg,
                -limit, limit) * Plugin.AimPitchStrength.Value * weight;
            // The rotation is pre-multiplied in world space, so every bone turns about the body's
            // right axis whatever its local orientation; the negated angle tilts the chain up when
            // the look is above the horizon.
            Vector3 axis = player.transform.right;
            for (int i = 0; i < rig.Bones.Length; i++)
            {
                Transform bone = rig.Bones[i];
                // When the bones form a parent-child chain, each bone's rotation also carries its
                // children. Because the shares sum to 1, the last bone ends up turned by the whole
                // angle.
                bone.rotation = Quaternion.AngleAxis(-angle * rig.Shares[i], axis) * bone.rotation;
            }
        }

        /// <summary>
        /// Puts each bone back to last frame's base pose, but only where it still holds the
        /// bent pose, so anything else that moved the bone since keeps its change.
        /// </summary>
        private static void Undo(Rig rig)
        {
            if (!rig.HasBent)
            {
                return;
            }
            // Cleared before restoring, so a bend is undone at most once.
            rig.HasBent = false;
            for (int i = 0; i < rig.Bones.Length; i++)
            {
                Transform bone = rig.Bones[i];
                // Unity's quaternion equality is approximate, so tiny numeric drift still counts
                // as the untouched bend.
                if (bone != null && bone.localRotation == rig.Bent[i])
                {
                    bone.localRotation = rig.Base[i];
                }
            }
        }

        private static void SaveBase(Rig rig)
        {
            for (int i = 0; i < rig.Bones.Length; i++)
            {
                // Local rotations are kept so the comparison in Undo is not affected by the parent
                // or the player moving.
                rig.Base[i] = rig.Bones[i].localRotation;
            }
        }

        private static void SaveBent(Rig rig)
        {
            for (int i = 0; i < rig.Bones.Length; i++)
            {
                rig.Bent[i] = rig.Bones[i].localRotation;
            }
            rig.HasBent = true;
        }

        private static bool IsAimingNow(Player player, Rig rig)
        {
            // For remote players, only the animator's bow_aim bool decides.
            bool bow = rig.HasBowAim && rig.Animator.GetBool(_bowAimHash);
            if (player != Player.m_localPlayer)
            {
                return bow;
            }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // The local player bends only with a weapon that Aiming accepts as aimable.
            if (!Aiming.IsAimWeapon(weapon))
            {
                return false;
            }
            return Aiming.IsAiming
                || bow
                || player.IsDrawingBow()
                || (player.InAttack() && rig.Weight > 0f);
        }

        /// <summary>Where the camera is pointing; head-look direction is the fallback.</summary>
        private static Vector3 LookDir(Player player, Rig rig)
        {
            // The local player uses the camera eye; other players fall back to the animation
            // event's private head-look vector.
            if (player == Player.m_localPlayer && player.m_eye != null)
            {
                return player.m_eye.forward;
            }
            if (_headLookDir != null && rig.AnimEvent != null)
            {
                object value = _headLookDir.GetValue(rig.AnimEvent);
                // The reflected field comes back boxed, so the type test guards the unboxing.
                if (value is Vector3)
                {
                    return (Vector3)value;
                }
            }
            return Vector3.zero;
        }

        private static Rig GetRig(Player player)
        {
            Rig rig;
            if (Rigs.TryGetValue(player, out rig))
            {
                // A cached rig is reused only while its animator and every bone still exist and
                // the first bone is active; otherwise it is dropped and rebuilt below.
                if (rig.Animator != null && AllBones(rig) && rig.Bones[0].gameObject.activeInHierarchy)
                {
                    return rig;
                }
                Rigs.Remove(player);
            }
            CharacterAnimEvent anim = player.GetComponentInChildren<CharacterAnimEvent>();
            // Without an animation event, the first Animator under the player is used.
            Animator animator = anim != null ? anim.GetComponent<Animator>() : player.GetComponentInChildren<Animator>();
            if (animator == null)
            {
                return null;
            }
            List<Transform> bones = new List<Transform>();
            List<float> shares = new List<float>();
            // Humanoid lookups can return null for optional bones, and Add skips those.
            if (animator.isHuman)
            {
                Add(bones, shares, animator.GetBoneTransform(HumanBodyBones.Spine), 0.25f);
                Add(bones, shares, animator.GetBoneTransform(HumanBodyBones.Chest), 0.35f);
                Add(bones, shares, animator.GetBoneTransform(HumanBodyBones.UpperChest), 0.4f);
            }
            if (bones.Count == 0)
            {
                // Skeleton without a humanoid definition: walk it by the standard names.
                Add(bones, shares, Find(animator.transform, "Spine"), 0.25f);
                Add(bones, shares, Find(animator.transform, "Spine1"), 0.35f);
                Add(bones, shares, Find(animator.transform, "Spine2"), 0.4f);
            }
            // Nothing is cached on failure, so the lookup is retried every frame and the warning
            // appears only once.
            if (bones.Count == 0)
            {
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogWarning("Aim body pitch: no spine bones found on the player model; " +
                        "the bow will not follow the crosshair.");
                }
                return null;
            }
            // Normalizes over the bones actually found. With only Spine and Chest found, the total
            // is 0.6, giving shares of about 0.417 and 0.583.
            float total = 0f;
            foreach (float share in shares)
            {
                total += share;
            }
            for (int i = 0; i < shares.Count; i++)
            {
                shares[i] /= total;
            }
            bool bowAim = false;
            bool drawPercent = false;
            // The parameters are scanned once per rig, and a match needs both the name hash and
            // the expected type.
            foreach (AnimatorControllerParameter param in animator.parameters)
            {
                if (param.nameHash == _bowAimHash && param.type == AnimatorControllerParameterType.Bool)
                {
                    bowAim = true;
                }
                else if (param.nameHash == _drawPercentHash && param.type == AnimatorControllerParameterType.Float)
                {
                    drawPercent = true;
                }
            }
            rig = new Rig
            {
                Animator = animator,
                AnimEvent = anim,
                Bones = bones.ToArray(),
                Shares = shares.ToArray(),
                HasBowAim = bowAim,
                HasDrawPercent = drawPercent,
                Base = new Quaternion[bones.Count],
                Bent = new Quaternion[bones.Count],
            };
            Rigs[player] = rig;
            if (!_logged)
            {
                _logged = true;
                List<string> names = new List<string>();
                foreach (Transform bone in rig.Bones)
                {
                    names.Add(bone.name);
                }
                Plugin.Log.LogInfo("Aim body pitch: bends " + string.Join(", ", names.ToArray()) +
                    " (humanoid " + animator.isHuman + ", bow_aim " + bowAim + ", drawpercent " + drawPercent +
                    ", update mode " + animator.updateMode + ").");
            }
            return rig;
        }

        /// <summary>
        /// A destroyed bone compares equal to null and invalidates the rig, and an empty array also
        /// returns false.
        /// </summary>
        private static bool AllBones(Rig rig)
        {
            foreach (Transform bone in rig.Bones)
            {
                if (bone == null)
                {
                    return false;
                }
            }
            return rig.Bones.Length > 0;
        }

        private static void Add(List<Transform> bones, List<float> shares, Transform bone, float share)
        {
            // A repeated transform is skipped, so no bone is bent twice and its share is not
            // counted twice in the total.
            if (bone != null && !bones.Contains(bone))
            {
                bones.Add(bone);
                shares.Add(share);
            }
        }

        /// <summary>
        /// A depth-first search in child order that checks the root itself and returns the first
        /// name match, or null when there is none.
        /// </summary>
        internal static Transform Find(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = Find(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static void Cleanup()
        {
            Gone.Clear();
            foreach (KeyValuePair<Player, Rig> pair in Rigs)
            {
                if (pair.Key == null)
                {
                    Gone.Add(pair.Key);
                }
            }
            foreach (Player player in Gone)
            {
                Rigs.Remove(player);
            }
        }

        // Runs after CharacterAnimEvent.UpdateLookat and lowers the look-at weights by the
        // rig's LookFade. LookFade is reset every frame in Bend, so with the pitch off the
        // vanilla weights stand; with it on the body and head look-at give way to the bend.
        private static void SoftenLook(Character ___m_character, Animator ___m_animator,
            Transform ___m_head, bool ___m_headRotation, float ___m_lookAtWeight, float ___m_bodyLookWeight,
            float ___m_headLookWeight, float ___m_eyeLookWeight, float ___m_lookClamp)
        {
            // Characters that are not players are ignored.
            Player player = ___m_character as Player;
            if (!___m_headRotation || ___m_head == null || ___m_animator == null || player == null)
            {
                return;
            }
            Rig rig;
            // Without a rig, or with a negligible fade, the weights UpdateLookat already set stay
            // unchanged.
            if (!Rigs.TryGetValue(player, out rig) || rig.LookFade <= 0.001f)
            {
                return;
            }
            // A LookFade of 0.6 keeps 40%, so a look-at weight of 1 becomes 0.4.
            float keep = 1f - rig.LookFade;
            // The body weight is forced to zero while the player is attached.
            float bodyWeight = player.IsAttached() ? 0f : ___m_bodyLookWeight;
            // The eye weight and clamp pass through unscaled; only the overall, body and head
            // weights are faded.
            ___m_animator.SetLookAtWeight(___m_lookAtWeight * keep, bodyWeight * keep,
                ___m_headLookWeight * keep, ___m_eyeLookWeight, ___m_lookClamp);
        }
    }
}
