using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelraVia
{
    /// <summary>
    /// Aiming down the sights. While the aim is held the camera pulls in, blocking is held back,
    /// movement and look sensitivity are damped, the spread tightens and shots fly toward the crosshair.
    /// Bows and crossbows can be aimed, and projectile staffs when that option is on.
    /// </summary>
    internal static class Aiming
    {
        /// <summary>How far the crosshair casts to find what it is pointing at.</summary>
        private const float AimRange = 300f;

        /// <summary>
        /// How far off the crosshair the flight path may be before shots go where the bow is pointing
        /// instead, that cosine of the angle being the least agreement allowed.
        /// </summary>
        private const float MinAimDot = 0.5f;

        /// <summary>Whether the aim is held this frame.</summary>
        internal static bool IsAiming;

        private static bool _toggled;
        private static readonly Dictionary<string, bool> KnownBools = new Dictionary<string, bool>();

        /// <summary>Whether VelraVia holds the draw pose over the player's own animation.</summary>
        private static bool _poseOwned;

        /// <summary>The bool that drives the held pose for <see cref="_poseWeapon"/>.</summary>
        private static string _poseState;

        /// <summary>The weapon the pose was applied for.</summary>
        private static ItemDrop.ItemData _poseWeapon;

        private static int _aimMask;
        private static FieldInfo _zanim;
        private static FieldInfo _animator;
        private static FieldInfo _ammoItem;
        private static FieldInfo _drawPercent;
        private static FieldInfo _accuracy;
        private static FieldInfo _accuracyMin;
        private static FieldInfo _velocity;
        private static FieldInfo _velocityMin;
        private static FieldInfo _drawCurve;
        private static FieldInfo _randomVelocity;
        private static FieldInfo _launchAngle;
        private static FieldInfo _bowDraw;
        private static FieldInfo _projectile;

        internal static void Apply(Harmony harmony)
        {
            // Fields that are not found stay null. Get then returns its fallback, and the spread
            // patch is skipped.
            _zanim = AccessTools.Field(typeof(Character), "m_zanim");
            _animator = AccessTools.Field(typeof(Character), "m_animator");
            _ammoItem = AccessTools.Field(typeof(Attack), "m_ammoItem");
            _drawPercent = AccessTools.Field(typeof(Attack), "m_attackDrawPercentage");
            _accuracy = AccessTools.Field(typeof(Attack), "m_projectileAccuracy");
            _accuracyMin = AccessTools.Field(typeof(Attack), "m_projectileAccuracyMin");
            _velocity = AccessTools.Field(typeof(Attack), "m_projectileVel");
            _velocityMin = AccessTools.Field(typeof(Attack), "m_projectileVelMin");
            _drawCurve = AccessTools.Field(typeof(Attack), "m_drawVelocityCurve");
            _randomVelocity = AccessTools.Field(typeof(Attack), "m_randomVelocity");
            _launchAngle = AccessTools.Field(typeof(Attack), "m_launchAngle");
            _bowDraw = AccessTools.Field(typeof(Attack), "m_bowDraw");
            _projectile = AccessTools.Field(typeof(Attack), "m_attackProjectile");
            // The spread patch has to come after the fields are looked up, since it checks the
            // accuracy fields first.
            PatchSpread(harmony);

            _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv");

            Plugin.PatchMethod(harmony, typeof(Player), "SetControls", typeof(Aiming), nameof(ReadControls), null,
                Priority.Low);
            Plugin.PatchMethod(harmony, typeof(Humanoid), "GetAttackSpeedFactorMovement", typeof(Aiming), null,
                nameof(SlowWhileAiming), Priority.Last);
            Plugin.PatchMethod(harmony, typeof(Player), "AlwaysRotateCamera", typeof(Aiming), null,
                nameof(FaceWhileAiming), Priority.Last);
            Plugin.PatchMethod(harmony, typeof(Player), "SetMouseLook", typeof(Aiming), nameof(ScaleLook), null,
                Priority.Normal);
            Plugin.PatchMethod(harmony, typeof(Attack), "FireProjectileBurst", typeof(Aiming), null,
                nameof(KickOnShot), Priority.Normal);
            Plugin.PatchMethod(harmony, typeof(Attack), "GetProjectileSpawnPoint", typeof(Aiming), null,
                nameof(AimAtCrosshair), Priority.Last);
        }

        /// <summary>Whether this weapon can be aimed at all.</summary>
        internal static bool IsAimWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_skillType == Skills.SkillType.Bows || shared.m_skillType == Skills.SkillType.Crossbows ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                return true;
            }
            // Staffs count only when the option is on and their attack fires a projectile.
            return Plugin.AimWithStaffs.Value && shared.m_skillType == Skills.SkillType.ElementalMagic &&
                   shared.m_attack != null && shared.m_attack.m_attackType == Attack.AttackType.Projectile;
        }

        /// <summary>Where the zoom should sit, from not aimed to fully aimed, drawing counting as the draw zoom.</summary>
        internal static float AimTarget(Player player)
        {
            if (IsAiming)
            {
                return 1f;
            }
            // Drawing without the aim held gives the partial DrawZoom.
            return player.IsDrawingBow() ? Plugin.DrawZoom.Value : 0f;
        }

        /// <summary>Whether the aiming input works right now, so the overrides never fight the game.</summary>
        private static bool CanAim(Player player, ItemDrop.ItemData weapon)
        {
            return Plugin.Enabled.Value && Plugin.RightClickAims.Value && IsAimWeapon(weapon)
                   && !player.InPlaceMode() && !player.IsAttached() && !player.IsDead() && !player.InIntro();
        }

        /// <summary>
        /// Reads the aim button out of the block controls the game already reads, and holds block back
        /// while aiming so a raised shield never interrupts the draw.
        /// </summary>
        private static void ReadControls(Player __instance, Vector3 movedir,
            ref bool block, ref bool blockHold, ref bool run, ref bool jump)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (!CanAim(__instance, __instance.GetCurrentWeapon()))
            {
                // Losing the ability to aim also clears the toggle, so a new weapon never starts
                // out aimed.
                IsAiming = false;
                _toggled = false;
                return;
            }
            bool aiming;
            if (Plugin.AimButton.Value == AimButtonMode.Toggle)
            {
                // In toggle mode each block press flips the aim on or off. In hold mode the aim
                // lasts while block is held.
                if (block)
                {
                    _toggled = !_toggled;
                }
                aiming = _toggled;
            }
            else
            {
                aiming = blockHold;
            }
            // Sprinting means run with a stick or keys moved past 0.1. Depending on
            // SprintWhileAiming it either drops the aim or cancels the run.
            if (aiming && run && movedir.sqrMagnitude > 0.01f)
            {
                if (Plugin.SprintWhileAiming.Value == SprintRule.EndsAim)
                {
                    aiming = false;
                    _toggled = false;
                }
                else
                {
                    run = false;
                }
            }
            // Block is cleared every frame aiming is possible, so the game never raises the shield
            // while a weapon that can be aimed is out.
            block = false;
            blockHold = false;
            // While aiming, a jump with JumpDodges on hands the game a held block together with
            // the jump.
            if (aiming && jump && Plugin.JumpDodges.Value)
            {
                blockHold = true;
            }
            IsAiming = aiming;
        }

        /// <summary>Caps the movement speed factor while aiming.</summary>
        private static void SlowWhileAiming(Humanoid __instance, ref float __result)
        {
            if (!IsAiming || __instance == null || __instance != Player.m_localPlayer || __instance.InDodge())
            {
                return;
            }
            float cap = Plugin.AimMoveSpeed.Value;
            // The factor is only ever lowered, never raised. Dodges are exempt and keep their full
            // speed.
            if (__result > cap)
            {
                __result = cap;
            }
        }

        /// <summary>
        /// The body turns with the camera in first person, while aiming with FaceCrosshair on, and while
        /// strafing with a crossbow, so attacks leave the way the crosshair points.
        /// </summary>
        private static void FaceWhileAiming(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // This only ever turns facing on. The game's own true result is never overridden to
            // false.
            if (FpsCamera.Active || (IsAiming && Plugin.FaceCrosshair.Value) || CrossbowStrafe(__instance))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Holding a crossbow keeps you facing where the camera points, even with the aim button free,
        /// so you can strafe off a charged shot. Opt out with CrossbowStrafing. The swim test matters:
        /// AlwaysRotateCamera also drives the swimming look direction, so skip it while swimming.
        /// </summary>
        private static bool CrossbowStrafe(Player player)
        {
            if (!Plugin.CrossbowStrafing.Value || !Plugin.Enabled.Value)
            {
                return false;
            }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null ||
                weapon.m_shared.m_skillType != Skills.SkillType.Crossbows)
            {
                return false;
            }
            return !player.IsSwimming() && !player.IsRiding() && !player.IsAttached() &&
                   !player.InPlaceMode() && !player.IsDead();
        }

        /// <summary>Damps look sensitivity while aiming, keeping some touch for tracking a moving shot.</summary>
        private static void ScaleLook(Player __instance, ref Vector2 mouseLook)
        {
            if (__instance != Player.m_localPlayer || TpsCamera.AimBlend < 0.01f)
            {
                return;
            }
            float sensitivity = FpsCamera.Active ? Plugin.FpAimSensitivity.Value : Plugin.AimSensitivity.Value;
            // The look speed eases with the zoom: a sensitivity of 0.5 at half blend scales look
            // by 0.75.
            mouseLook *= Mathf.Lerp(1f, sensitivity, TpsCamera.AimBlend);
        }

        /// <summary>
        /// Kicks the crosshair, the view model and the camera once per projectile burst the local player fires.
        /// </summary>
        private static void KickOnShot(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (___m_character == null || ___m_character != Player.m_localPlayer || !TpsCamera.Active ||
                !IsAimWeapon(___m_weapon))
            {
                return;
            }
            Crosshair.Kick();
            Viewmodel.OnShot(___m_weapon);
            // The crosshair and view model kick even when the camera kick is zero or switched off.
            float kick = Plugin.ShotKick.Value * (FpsCamera.Active ? Plugin.FpShake.Value : 1f);
            if (kick <= 0f)
            {
                return;
            }
            if (___m_weapon.m_shared.m_skillType == Skills.SkillType.Crossbows)
            {
                if (!Plugin.CrossbowShotKick.Value)
                {
                    return;
                }
                // Crossbow shots kick 1.6 times harder, so a ShotKick of 2 gives 3.2.
                kick *= 1.6f;
            }
            TpsCamera.AddKick(kick);
        }

        /// <summary>
        /// Holds the weapon's draw pose for as long as the aim holds, by setting the attack's draw
        /// animation bool on the player's animator while no draw or attack of the game's own runs.
        /// </summary>
        internal static void UpdatePose(Player player)
        {
            if (_zanim == null)
            {
                return;
            }
            ItemDrop.ItemData weapon = null;
            string state = null;
            if (player != null)
            {
                weapon = player.GetCurrentWeapon();
                if (weapon != null && weapon.m_shared != null && weapon.m_shared.m_attack != null)
                {
                    state = weapon.m_shared.m_attack.m_drawAnimationState;
                }
            }
            bool wanted = player != null && IsAiming && Plugin.AimPose.Value &&
                          !string.IsNullOrEmpty(state) && weapon.m_shared.m_attack.m_bowDraw &&
                          !player.InAttack() && !player.IsDrawingBow() && !player.InDodge() && !player.IsDead() &&
                          !player.InMinorAction();
            // A held pose is released when aiming stops or the weapon changes.
            if (_poseOwned && (!wanted || weapon != _poseWeapon))
            {
                // Only a pose VelraVia holds is cleared, never a draw the game itself has going.
                if (player != null && (weapon != _poseWeapon || !player.IsDrawingBow()))
                {
                    ZSyncAnimation animation = _zanim.GetValue(player) as ZSyncAnimation;
                    if (animation != null)
                    {
                        animation.SetBool(_poseState, false);
                    }
                }
                _poseOwned = false;
            }
            if (!wanted)
            {
                // Without a player there is no animator to clear, so ownership is simply dropped.
                if (player == null)
                {
                    _poseOwned = false;
                }
                return;
            }
            ZSyncAnimation sync = _zanim.GetValue(player) as ZSyncAnimation;
            Animator animator = _animator == null ? null : _animator.GetValue(player) as Animator;
            if (sync == null || animator == null || !HasBool(animator, state))
            {
                return;
            }
            // The bool is set only when it is off, so drawpercent is not reset to zero on every
            // frame the pose is held.
            if (!animator.GetBool(state))
            {
                sync.SetBool(state, true);
                sync.SetFloat("drawpercent", 0f);
            }
            _poseOwned = true;
            _poseState = state;
            _poseWeapon = weapon;
        }

        /// <summary>Whether the animator has this bool as one of its own, remembered per name.</summary>
        private static bool HasBool(Animator animator, string name)
        {
            // Results are cached by name alone, so the answer from the first animator checked is
            // reused for any other, and the log line appears once per name.
            if (KnownBools.TryGetValue(name, out bool known))
            {
                return known;
            }
            known = false;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.name == name && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    known = true;
                    break;
                }
            }
            KnownBools[name] = known;
            Plugin.Log.LogInfo("Aim pose: draw state \"" + name + "\" " +
                               (known ? "found" : "not in the player's animator, no pose for it") + ".");
            return known;
        }

        /// <summary>
        /// Aims the shot along the camera's own ray, not along the bow's line of sight, optionally
        /// compensating for drop when the ray hits something, then applies the attack's launch angle.
        /// </summary>
        private static void AimAtCrosshair(Attack __instance, Humanoid ___m_character,
            bool ___m_useCharacterFacing, ref Vector3 __0, ref Vector3 __1)
        {
            if (!TpsCamera.Active || !Plugin.ShotsToCrosshair.Value || ___m_useCharacterFacing)
            {
                return;
            }
            Player player = ___m_character as Player;
            GameCamera cameraRig = GameCamera.instance;
            if (player == null || player != Player.m_localPlayer || cameraRig == null || player.m_eye == null)
            {
                return;
            }
            Vector3 origin = cameraRig.transform.position;
            Vector3 forward = cameraRig.transform.forward;
            bool hit;
            Vector3 target = CrosshairPoint(player, origin, forward, out hit);

            // __0 is the spawn point and __1 the direction the game fires along, and both are
            // overwritten for the local player only.
            Vector3 toTarget = target - __0;
            if (toTarget.sqrMagnitude < 0.01f)
            {
                return;
            }
            toTarget.Normalize();
            // A crosshair point more than 60° off the game's own direction (cosine 0.5) is
            // ignored, so shots never turn sharply away from where the bow faces.
            if (Vector3.Dot(toTarget, __1) < MinAimDot)
            {
                return;
            }
            __1 = toTarget;

            Vector3 compensated;
            if (hit && Plugin.DropCompensation.Value)
            {
                // A throw inside the prediction costs this shot its compensation but never the
                // shot.
                try
                {
                    // The drop-corrected direction is kept only within 30° of the straight line to
                    // the target (cosine of π/6, about 0.87). Anything wider falls back to the
                    // straight line.
                    if (Solve(__instance, __0, target, out compensated) &&
                        Vector3.Dot(compensated, toTarget) > Mathf.Cos(Mathf.PI / 6f))
                    {
                        __1 = compensated;
                    }
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("Aim: drop compensation failed and is skipped for this shot: " +
                                          error.Message);
                }
            }

            // The launch angle is applied last so it raises the aimed or compensated direction
            // rather than being replaced by it.
            float pitch = Get(_launchAngle, __instance, 0f);
            if (Mathf.Abs(pitch) > 0.001f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, __1);
                // A shot pointing straight up or down has no sideways axis to tilt around, so the
                // launch angle is skipped.
                if (side.sqrMagnitude > 1e-6f)
                {
                    __1 = Quaternion.AngleAxis(-pitch, side) * __1;
                }
            }
        }

        /// <summary>
        /// Reads a private field. A missing or mistyped field gives the fallback, so the prediction
        /// quietly goes back to shooting at the crosshair.
        /// </summary>
        private static T Get<T>(FieldInfo field, object owner, T fallback)
        {
            if (field == null || owner == null)
            {
                return fallback;
            }
            object value = field.GetValue(owner);
            return value is T ? (T)value : fallback;
        }

        /// <summary>
        /// Finds the direction that makes the fired projectile cross the crosshair point, by flying it
        /// and correcting the aim point by the miss a few times.
        /// </summary>
        private static bool Solve(Attack attack, Vector3 spawn, Vector3 target, out Vector3 aim)
        {
            aim = Vector3.zero;
            GameObject projectile = Get(_projectile, attack, (GameObject)null);
            float speed = Get(_velocity, attack, 0f);
            float speedMin = Get(_velocityMin, attack, 0f);
            AnimationCurve drawCurve = Get(_drawCurve, attack, (AnimationCurve)null);

            ItemDrop.ItemData ammo = Get(_ammoItem, attack, (ItemDrop.ItemData)null);
            // Ammo that brings its own projectile replaces the weapon's and adds its speeds to the
            // weapon's. Ammo without one keeps the weapon's projectile, speeds and curve.
            if (ammo != null && ammo.m_shared != null && ammo.m_shared.m_attack != null)
            {
                Attack fired = ammo.m_shared.m_attack;
                GameObject prefab = Get(_projectile, fired, (GameObject)null);
                if (prefab != null)
                {
                    projectile = prefab;
                    speed += Get(_velocity, fired, 0f);
                    speedMin += Get(_velocityMin, fired, 0f);
                    drawCurve = Get(_drawCurve, fired, (AnimationCurve)null);
                }
            }

            bool pulled = Get(_bowDraw, attack, false);
            if (pulled)
            {
                float percent = Get(_drawPercent, attack, 1f);
                // An empty or missing curve uses the draw percentage as it is. A missing
                // percentage counts as a full draw.
                float scaled = drawCurve != null && drawCurve.length > 0 ? drawCurve.Evaluate(percent) : percent;
                // Draw sets the speed between the minimum and the full speed: with 2 and 60 and a
                // curve value of 0.5 the shot leaves at 31.
                speed = Mathf.Lerp(speedMin, speed, scaled);
            }
            else if (Get(_randomVelocity, attack, false))
            {
                return false;
            }

            if (projectile == null || speed < 1f)
            {
                return false;
            }
            Projectile flight = projectile.GetComponent<Projectile>();
            if (flight == null)
            {
                return false;
            }

            float gravity = flight.m_gravity;
            float drag = flight.m_drag;
            Vector3 toTarget = target - spawn;
            float distance = toTarget.magnitude;
            // Targets closer than 2 m or beyond 250 m are left alone, and so is a projectile with
            // neither gravity nor drag, because it already flies straight at the crosshair.
            if (distance < 2f || distance > 250f || (gravity <= 0f && drag <= 0f))
            {
                return false;
            }
            Vector3 toward = toTarget / distance;
            float step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;

            Vector3 point = target;
            bool any = false;
            // Each round flies the shot, measures how far it crosses beside or below the crosshair
            // point, and moves the aim point by that miss, so a shot crossing 1.5 m low is aimed
            // 1.5 m higher next round. Six rounds, or a miss under 2 cm, ends it.
            for (int round = 0; round < 6; round++)
            {
                Vector3 direction = (point - spawn).normalized;
                Vector3 launch = direction * speed;
                Vector3 cross;
                if (!Fly(spawn, launch, gravity, drag, step, toward, distance, out cross))
                {
                    break;
                }
                Vector3 miss = target - cross;
                // Only the miss across the line to the target counts, since the crossing already
                // lies on the plane at the target's distance.
                miss -= Vector3.Dot(miss, toward) * toward;
                point += miss;
                any = true;
                if (miss.sqrMagnitude < 0.02f * 0.02f)
                {
                    break;
                }
            }
            if (!any)
            {
                return false;
            }
            aim = (point - spawn).normalized;
            return true;
        }

        /// <summary>
        /// Flies the projectile in fixed steps under gravity and drag, and says where it crosses the
        /// plane that holds the crosshair point.
        /// </summary>
        private static bool Fly(Vector3 start, Vector3 velocity, float gravity, float drag, float step,
            Vector3 along, float distance, out Vector3 cross)
        {
            cross = start;
            Vector3 position = start;
            float previous = 0f;
            // 2500 steps at the usual 0.02 s step is 50 s of flight, which bounds the work per
            // shot.
            for (int tick = 0; tick < 2500; tick++)
            {
                velocity += Vector3.down * (gravity * step);
                float speed = velocity.magnitude;
                if (speed > 0.0001f)
                {
                    // Drag grows with the square of the speed and acts against the direction of
                    // flight. Gravity is applied first, so each step uses the velocity gravity has
                    // already bent.
                    velocity += -velocity / speed * (speed * speed * drag * step);
                }
                Vector3 next = position + velocity * step;
                float travelled = Vector3.Dot(next - start, along);
                if (travelled >= distance)
                {
                    // Places the crossing between the last two steps. With 49.6 m before, 50.4 m
                    // after and a 50 m target the fraction is 0.5. The floor on the divisor keeps
                    // a step that barely moves from dividing by zero.
                    float fraction = (distance - previous) / Mathf.Max(1e-4f, travelled - previous);
                    cross = Vector3.Lerp(position, next, Mathf.Clamp01(fraction));
                    return true;
                }
                // A shot that stops gaining ground after its first ten steps never reaches the
                // plane, so the search gives up rather than running out all 2500 steps.
                if (tick > 10 && travelled <= previous)
                {
                    return false;
                }
                previous = travelled;
                position = next;
            }
            return false;
        }

        /// <summary>Where the camera's ray first meets something past the player's eye, the player excluded.</summary>
        private static Vector3 CrosshairPoint(Player player, Vector3 origin, Vector3 forward, out bool found)
        {
            // Hits between the camera and the player's eye are skipped, so walls and grass behind
            // the player never become the target.
            float floor = Mathf.Max(0f, Vector3.Dot(player.m_eye.position - origin, forward));
            float best = AimRange;
            Vector3 point = origin + forward * AimRange;
            found = false;
            RaycastHit[] hits = Physics.RaycastAll(origin, forward, AimRange, _aimMask,
                QueryTriggerInteraction.Ignore);
            // RaycastAll gives no order, so the nearest acceptable hit is kept by comparing
            // distances. With no hit the point is AimRange out along the ray and found stays
            // false, which turns off drop compensation.
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                // Hits on the player's own colliders are skipped so the shot never aims at the
                // shooter.
                if (hit.distance <= floor || hit.distance >= best || hit.collider == null ||
                    hit.collider.GetComponentInParent<Player>() == player)
                {
                    continue;
                }
                best = hit.distance;
                point = hit.point;
                found = true;
            }
            return point;
        }

        /// <summary>
        /// Patches FireProjectileBurst with a prefix that tightens the projectile spread while aiming
        /// and a postfix that puts the original values back.
        /// </summary>
        private static void PatchSpread(Harmony harmony)
        {
            try
            {
                MethodInfo burst = AccessTools.Method(typeof(Attack), "FireProjectileBurst");
                if (burst == null || _accuracy == null || _accuracyMin == null)
                {
                    return;
                }
                // The prefix runs first and the postfix last, so every other patch on the burst
                // fires with the tightened spread and the originals are back only after all of
                // them.
                HarmonyMethod prefix = new HarmonyMethod(
                    typeof(Aiming).GetMethod("TightenSpread", BindingFlags.Static | BindingFlags.NonPublic))
                { priority = Priority.First };
                HarmonyMethod postfix = new HarmonyMethod(
                    typeof(Aiming).GetMethod("RestoreSpread", BindingFlags.Static | BindingFlags.NonPublic))
                { priority = Priority.Last };
                harmony.Patch(burst, prefix, null, null, postfix, null);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError("Could not patch Attack.FireProjectileBurst for the aimed spread: " + error);
            }
        }

        /// <summary>Two attacks' spread, held so both can be put back once the burst has been fired.</summary>
        private sealed class Spread
        {
            public Attack Attack;
            public float Accuracy;
            public float AccuracyMin;
            public Attack Ammo;
            public float AmmoAccuracy;
            public float AmmoAccuracyMin;
        }

        /// <summary>
        /// __state carries the saved values from this prefix to RestoreSpread. Null means nothing
        /// was changed and nothing is restored.
        /// </summary>
        private static void TightenSpread(Attack __instance, Humanoid ___m_character, out Spread __state)
        {
            __state = null;
            if (__instance == null || !Plugin.Enabled.Value || ___m_character == null ||
                ___m_character != Player.m_localPlayer || !TpsCamera.Active)
            {
                return;
            }
            ItemDrop.ItemData weapon = ___m_character.GetCurrentWeapon();
            bool crossbow = Viewmodel.IsCrossbow(weapon) && (IsAiming || TpsCamera.AimBlend >= 0.5f);
            float factor = crossbow ? Plugin.CrossbowAimedSpread.Value : Plugin.AimedSpread.Value;
            // A factor of about 1 changes nothing, and bows and staffs need at least half the zoom
            // before the spread tightens.
            if (factor >= 0.999f || (!crossbow && TpsCamera.AimBlend < 0.5f))
            {
                return;
            }
            // Partway through the zoom the factor eases in: an aimed factor of 0.4 at a blend of
            // 0.75 gives 1 + (0.4 − 1) × 0.75 = 0.55. Factors below zero count as zero.
            factor = IsAiming ? Mathf.Max(0f, factor) : Mathf.Lerp(1f, Mathf.Max(0f, factor), TpsCamera.AimBlend);
            Spread state = new Spread();
            state.Attack = __instance;
            state.Accuracy = Get(_accuracy, __instance, 0f);
            state.AccuracyMin = Get(_accuracyMin, __instance, 0f);
            _accuracy.SetValue(__instance, state.Accuracy * factor);
            _accuracyMin.SetValue(__instance, state.AccuracyMin * factor);
            ItemDrop.ItemData ammo = Get(_ammoItem, __instance, (ItemDrop.ItemData)null);
            // The ammo's attack is scaled only when it is a separate object. Reading the same
            // attack twice would save already-tightened values, and the postfix would restore them
            // for good.
            if (ammo != null && ammo.m_shared != null && ammo.m_shared.m_attack != null &&
                ammo.m_shared.m_attack != __instance)
            {
                state.Ammo = ammo.m_shared.m_attack;
                state.AmmoAccuracy = Get(_accuracy, state.Ammo, 0f);
                state.AmmoAccuracyMin = Get(_accuracyMin, state.Ammo, 0f);
                _accuracy.SetValue(state.Ammo, state.AmmoAccuracy * factor);
                _accuracyMin.SetValue(state.Ammo, state.AmmoAccuracyMin * factor);
            }
            __state = state;
        }

        private static void RestoreSpread(Spread __state)
        {
            if (__state == null)
            {
                return;
            }
            _accuracy.SetValue(__state.Attack, __state.Accuracy);
            _accuracyMin.SetValue(__state.Attack, __state.AccuracyMin);
            if (__state.Ammo != null)
            {
                _accuracy.SetValue(__state.Ammo, __state.AmmoAccuracy);
                _accuracyMin.SetValue(__state.Ammo, __state.AmmoAccuracyMin);
            }
        }
    }
}
