/*
 * Drives a first-person view built on the game camera. Allowed decides whether first person may be
 * used, and Place turns the player's head position into a smoothed eye position and rotation. That
 * result gets step bob, a landing dip, lean, wall and water limits, and a near clip plane. The
 * caller then reports the final position through Placed. The postfix on GameCamera.LateUpdate
 * treats the frame as first person only if the camera is still near that position in the same
 * frame. If so, it hides the body (shadows only), turns off depth of field, and ticks the
 * viewmodel and own shadow; otherwise it restores them. BeforeCameraUpdate and AfterCameraUpdate
 * must be called as a pair around a camera update so that the scroll wheel can switch the view.
 * All state is static and shared, and Shutdown undoes every change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;

namespace VelraVia
{
    internal static class FpsCamera
    {
        /// <summary>
        /// Request for first person, toggled by scrolling in AfterCameraUpdate and checked first by
        /// Allowed.
        /// </summary>
        internal static bool Wanted;
        /// <summary>
        /// Set by Placed when a first-person position has been produced.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// True only when the camera ended this frame within 0.3 m of the position passed to
        /// Placed.
        /// </summary>
        internal static bool ActiveLate;
        internal static bool BodyHidden;
        /// <summary>
        /// Grounded planar speed as a fraction of the player's base speed, smoothed, target range 0
        /// to 1.8.
        /// </summary>
        internal static float Speed01;
        /// <summary>
        /// Step cycle angle in radians, kept in [0, 2π) by StepPhase; sin(Phase) sways sideways and
        /// sin(2·Phase) bobs vertically.
        /// </summary>
        internal static float Phase;
        internal static float Sprint;
        internal static float Strafe;
        internal static float AirW;
        internal static float VerticalVel;
        /// <summary>
        /// Landing spring value, clamped to -0.4..1.2; positive values lower the eye and pitch the
        /// view down.
        /// </summary>
        internal static float Land;
        /// <summary>
        /// Starts at -1 so no frame can match before the first Placed call.
        /// </summary>
        private static int _placedFrame = -1;
        private static bool _wasGrounded = true;
        /// <summary>
        /// Smoothed head offset from the torso, in the player's yaw-only frame.
        /// </summary>
        internal static Vector3 HeadLocal;
        private static Vector3 _placedPos;
        private static Player _player;
        private static bool _headKnown;
        private static Vector3 _headVel;
        /// <summary>
        /// Head height used as the target; it holds its last value while airborne, so jumps do not
        /// move the eye relative to the body.
        /// </summary>
        private static float _groundHeight;
        /// <summary>
        /// Head height from the last grounded or swimming frame outside a dodge.
        /// </summary>
        private static float _standHeight;
        private static float _speedVel;
        private static float _sprintVel;
        private static float _strafeVel;
        private static float _airVel;
        private static float _airVy;
        private static float _landVel;
        private static float _distBefore;
        private static float _scroll;

        private static float _lean;
        private static float _leanVel;
        /// <summary>
        /// Free lean distance found by the sphere cast; it drops at once toward a wall but grows
        /// back at 0.8 m/s.
        /// </summary>
        private static float _leanRoom;
        internal static bool StepSynced;
        internal static float StepRate;

        private static FieldInfo _animatorField;
        private static Animator _animator;
        private static Player _animPlayer;
        private static float _lastFoot;

        /// <summary>
        /// Animator float whose sign change is read as one footstep.
        /// </summary>
        private static readonly int FootstepHash = Animator.StringToHash("footstep");

        private static float _lastFootTime = -10f;
        /// <summary>
        /// Smoothed seconds between footstep sign changes.
        /// </summary>
        private static float _stepInterval = 0.4f;

        /// <summary>
        /// Remaining phase correction in radians, fed into Phase a little each step.
        /// </summary>
        private static float _phaseFix;

        /// <summary>
        /// Original shadow modes of renderers changed by HideBody; it also marks renderers already
        /// handled, so their first mode is not overwritten.
        /// </summary>
        private static readonly Dictionary<Renderer, ShadowCastingMode> Hidden = new Dictionary<Renderer, ShadowCastingMode>();

        /// <summary>
        /// Only renderers this class switched off, so ones that were already off stay off on
        /// restore.
        /// </summary>
        private static readonly HashSet<Renderer> ForcedOff = new HashSet<Renderer>();

        private static readonly Dictionary<Animator, AnimatorCullingMode> Animators = new Dictionary<Animator, AnimatorCullingMode>();
        /// <summary>
        /// Scratch list, because Hidden cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Renderer> Gone = new List<Renderer>();

        /// <summary>
        /// Bound by reflection in Apply; if the method is missing it stays null and
        /// AfterFixedUpdate does nothing.
        /// </summary>
        private static Action<Character, bool> _setVisible;
        /// <summary>
        /// Unscaled time before which HideBody skips its rescan unless the equipment signature
        /// changed.
        /// </summary>
        private static float _nextScan;
        private static int _equipSignature;

        /// <summary>
        /// Both postfixes use Priority.Last so they run after other postfixes on the same methods.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            var setVisible = AccessTools.Method(typeof(Character), "SetVisible");
            if (setVisible != null)
                _setVisible = AccessTools.MethodDelegate<Action<Character, bool>>(setVisible);

            Plugin.PatchMethod(harmony, typeof(Player), "FixedUpdate", typeof(FpsCamera), null, nameof(AfterFixedUpdate), Priority.Last);
            Plugin.PatchMethod(harmony, typeof(GameCamera), "LateUpdate", typeof(FpsCamera), null, nameof(AfterCameraLateUpdate), Priority.Last);
        }

        /// <summary>
        /// Returns true only when first person is wanted and enabled and the player has an eye
        /// transform. The player must not be riding, attached, dead, in a cutscene, intro or bed,
        /// nor emoting or building when those settings keep third person. The player must also hold
        /// a crossbow. Passing riding as true forces false.
        /// </summary>
        internal static bool Allowed(Player player, bool riding)
        {
            if (!Wanted || !Plugin.Enabled.Value || player == null || player.m_eye == null)
                return false;
            if (riding || player.IsRiding() || player.IsAttached() || player.IsDead()
                || player.InCutscene() || player.InIntro() || player.InBed())
                return false;
            if (Plugin.FpEmoteThird.Value && player.InEmote())
                return false;
            if (Plugin.FpBuildThird.Value && player.InPlaceMode())
                return false;

            return Viewmodel.HoldsCrossbow(player);
        }

        /// <summary>
        /// Zoom factor: the configured value at PointBlend 0, moved 55% toward 1 at PointBlend 1;
        /// for example, 0.7 becomes 0.7 + 0.3 × 0.55 = 0.865.
        /// </summary>
        internal static float AimZoom()
        {
            return Mathf.Lerp(Plugin.FpAimZoom.Value, 1f, 0.55f * Viewmodel.PointBlend);
        }

        /// <summary>
        /// Shifts eye sideways and adds roll. Holding both keys cancels to 0. With step 0 the lean
        /// is not advanced but the current offset is still applied.
        /// </summary>
        private static void Lean(float step, ref Vector3 eye, ref float roll, Quaternion rot, int mask)
        {
            float want = 0f;
            if (Plugin.LeanEnabled.Value && Plugin.TakesInput())
                if (!Plugin.LeanOnlyAiming.Value || Aiming.IsAiming)
                {
                    if (Plugin.Holding(Plugin.LeanLeftKey.Value)) want -= 1f;
                    if (Plugin.Holding(Plugin.LeanRightKey.Value)) want += 1f;
                }

            if (step > 0f)
                _lean = Mathf.SmoothDamp(_lean, want, ref _leanVel, Mathf.Max(0.05f, Plugin.LeanTime.Value), float.PositiveInfinity, step);
            if (Mathf.Abs(_lean) < 0.001f)
                return;

            // The right vector is flattened to horizontal so pitch does not tilt the lean; a
            // near-vertical result skips the lean entirely.
            Vector3 right = rot * Vector3.right;
            right.y = 0f;
            if (right.sqrMagnitude < 0.0001f)
                return;
            right.Normalize();

            Vector3 dir = right * Mathf.Sign(_lean);
            float target = Mathf.Abs(_lean) * Plugin.LeanDistance.Value;
            float room = target;
            // Sphere of radius 0.15 is cast along the lean and stops 0.05 m short of a hit, so the
            // eye does not end inside the wall.
            if (Physics.SphereCast(eye, 0.15f, dir, out RaycastHit hit, target + 0.05f, mask, QueryTriggerInteraction.Ignore))
                room = Mathf.Clamp(hit.distance - 0.05f, 0f, target);

            if (step > 0f)
                _leanRoom = room < _leanRoom ? room : Mathf.MoveTowards(_leanRoom, room, step * 0.8f);
            // Roll shrinks in proportion to blocked distance: with a 0.4 m target and 0.1 m room,
            // ride is 0.25 and the roll is a quarter of LeanAngle.
            float ride = target > 0.0001f ? Mathf.Min(_leanRoom, target) / target : 0f;
            eye += dir * Mathf.Min(_leanRoom, target);
            roll -= _lean * ride * Plugin.LeanAngle.Value;
        }

        /// <summary>
        /// Writes the eye position to pos and adds bob, strafe tilt and lean roll to rot;
        /// waterClipping reports whether the eye was lifted to the water line.
        /// </summary>
        internal static void Place(Player player, float step, ref Vector3 pos, ref Quaternion rot, Camera camera, float minWater, ref bool waterClipping, int mask)
        {
            Vector3 torso = player.transform.position;
            var yaw = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);

            // Head offset in the yaw frame; its horizontal part is capped at 0.35 m, so (0.3, 0.4)
            // with length 0.5 becomes (0.21, 0.28).
            Vector3 local = Quaternion.Inverse(yaw) * (player.m_eye.position - torso);
            var flat = new Vector2(local.x, local.z);
            if (flat.magnitude > 0.35f)
            {
                flat = flat.normalized * 0.35f;
                local.x = flat.x;
                local.z = flat.y;
            }

            // Runs before the head smoothing so Speed01, Phase, Sprint and Land are current for
            // this frame.
            UpdateMotion(player, step, yaw);

            // On the first call or a player change, the smoothing state snaps to the current head
            // so it does not glide in from the old player.
            if (!_headKnown || player != _player)
            {
                _player = player;
                _headKnown = true;
                HeadLocal = local;
                _headVel = Vector3.zero;
                _groundHeight = local.y;
                _standHeight = local.y;
            }

            if (!player.InDodge() && (player.IsOnGround() || player.IsSwimming()))
                _standHeight = local.y;

            // During a dodge the target height moves only 35% from standing toward the dodging
            // head, which softens the drop.
            bool diving = player.InDodge();
            if (diving)
                _groundHeight = Mathf.Lerp(_standHeight, local.y, 0.35f);
            else if (player.IsOnGround() || player.IsSwimming())
                _groundHeight = local.y;

            // Sideways head sway is cut to 20% and forward offset is clamped to -0.05..0.22 m.
            Vector3 want = new Vector3(
                local.x * 0.2f,
                _groundHeight,
                Mathf.Clamp(local.z, -0.05f, 0.22f)
            );

            float smooth = Plugin.FpHeadSmoothing.Value;
            float move = Mathf.Clamp01(Speed01 * 1.5f);
            // Height smoothing eases toward 0.42 s as the player moves: move reaches 1 at Speed01
            // ≈ 0.67.
            float heightSmooth = Mathf.Max(smooth, Mathf.Lerp(smooth, 0.42f, move));
            float sideForwardSmooth = Mathf.Max(smooth, 0.3f);
            if (step > 0f)
            {
                // With smoothing off and the player standing still, the head snaps to the target.
                if (smooth <= 0.001f && move < 0.01f)
                    HeadLocal = want;
                else
                {
                    HeadLocal.x = Mathf.SmoothDamp(HeadLocal.x, want.x, ref _headVel.x, sideForwardSmooth, float.PositiveInfinity, step);
                    HeadLocal.y = Mathf.SmoothDamp(HeadLocal.y, want.y, ref _headVel.y, heightSmooth, float.PositiveInfinity, step);
                    HeadLocal.z = Mathf.SmoothDamp(HeadLocal.z, want.z, ref _headVel.z, sideForwardSmooth, float.PositiveInfinity, step);
                }
            }

            float bobScale = Plugin.FpCameraBob.Value;
            float aimBlend = TpsCamera.AimBlend;
            // Bob is cut by 80% at full aim and raised 40% at full sprint; Speed01 1 with scale 1,
            // no aim and Sprint 1 gives 1.4, so vertical bob is 0.0112 m at twice the sway
            // frequency.
            float bob = Mathf.Clamp01(Speed01) * bobScale * (1f - 0.8f * aimBlend) * (1f + 0.4f * Sprint);

            float landDip = Land * Plugin.FpLandingDip.Value;
            var bobOffset = new Vector3(Mathf.Sin(Phase) * 0.004f * bob, Mathf.Sin(Phase * 2f) * 0.008f * bob - landDip * 0.05f, 0f);

            Vector3 eyePos = torso + yaw * (HeadLocal + new Vector3(0f, Plugin.FpEyeHeight.Value, Plugin.FpEyeForward.Value) + bobOffset);

            {
                // Casts a 0.16 m sphere from a point on the torso column (60% of head height,
                // 0.3..1.2 m) to the eye and stops 0.02 m short of any hit, so leaning the head
                // into a wall cannot put the camera through it.
                Vector3 spineRoot = torso + Vector3.up * Mathf.Clamp(HeadLocal.y * 0.6f, 0.3f, 1.2f);
                Vector3 spineToEye = eyePos - spineRoot;
                float spineDist = spineToEye.magnitude;
                if (spineDist > 0.01f && Physics.SphereCast(spineRoot, 0.16f, spineToEye / spineDist, out RaycastHit spineHit, spineDist, mask, QueryTriggerInteraction.Ignore))
                    eyePos = spineRoot + spineToEye / spineDist * Mathf.Max(0f, spineHit.distance - 0.02f);
            }

            Vector3 camDir = rot * Vector3.forward;
            // Casts from 0.1 m behind the eye over 0.14 m and pulls the eye back by the shortfall;
            // a hit at 0.1 m moves it back 0.04 m.
            if (Physics.SphereCast(eyePos - camDir * 0.1f, 0.1f, camDir, out RaycastHit backHit, 0.14f, mask, QueryTriggerInteraction.Ignore))
                eyePos -= camDir * Mathf.Clamp(0.14f - backHit.distance, 0f, 0.14f);

            float leanRoll = 0f;
            // Lean runs after the wall checks so its own cast starts from the corrected eye.
            Lean(step, ref eyePos, ref leanRoll, rot, mask);

            float water = Floating.GetLiquidLevel(eyePos, 1f, LiquidType.All);
            if (eyePos.y < water + minWater)
            {
                eyePos.y = water + minWater;
                waterClipping = true;
            }
            else
                waterClipping = false;

            // Written only when different, so the camera is not touched every frame.
            if (camera != null && camera.nearClipPlane != Plugin.FpNearClip.Value)
                camera.nearClipPlane = Plugin.FpNearClip.Value;

            // Angles are in degrees: strafing rolls against the movement, bob adds sway and nod,
            // and a landing pitches down by 2° per unit of dip.
            float tilt = -Strafe * 0.6f * bobScale * (1f - 0.7f * aimBlend) + Mathf.Sin(Phase) * 0.2f * bob + leanRoll;
            float pitchOffset = Mathf.Sin(Phase * 2f) * 0.15f * bob + landDip * 2f;
            rot = rot * Quaternion.Euler(pitchOffset, 0f, tilt);

            pos = eyePos;
        }

        /// <summary>
        /// Must be called in the same frame, before the GameCamera.LateUpdate postfix, for that
        /// frame to count as first person.
        /// </summary>
        internal static void Placed(Vector3 pos)
        {
            _placedPos = pos;
            _placedFrame = Time.frameCount;
            Active = true;
        }

        /// <summary>
        /// A zero or negative dt returns current unchanged and leaves velocity alone; time is
        /// floored at 0.001 s.
        /// </summary>
        private static float Damp(float current, float target, ref float velocity, float time, float dt)
        {
            if (dt <= 0f) return current;
            return Mathf.SmoothDamp(current, target, ref velocity, Mathf.Max(0.001f, time), float.PositiveInfinity, dt);
        }

        /// <summary>
        /// Updates Speed01, Sprint, Strafe, AirW, VerticalVel and the landing spring from player
        /// velocity.
        /// </summary>
        private static void UpdateMotion(Player player, float step, Quaternion yaw)
        {
            if (step <= 0f) return;

            Vector3 velocity = player.GetVelocity();
            Vector3 local = Quaternion.Inverse(yaw) * velocity;
            float planar = new Vector2(local.x, local.z).magnitude;
            // Floored at 1 to avoid dividing by a tiny base speed.
            float refSpeed = Mathf.Max(1f, player.m_speed);

            bool swimming = player.IsSwimming();
            bool grounded = player.IsOnGround() && !swimming;
            float smooth = Plugin.VmSmoothness.Value;

            Speed01 = Damp(Speed01, grounded ? Mathf.Clamp(planar / refSpeed, 0f, 1.8f) : 0f, ref _speedVel, 0.12f, step);

            StepPhase(player, step, planar, grounded);

            // Sprint needs running on the ground at over 80% of base speed while barely aiming.
            bool sprinting = player.IsRunning() && grounded && planar > refSpeed * 0.8f && TpsCamera.AimBlend < 0.3f;
            Sprint = Damp(Sprint, sprinting ? 1f : 0f, ref _sprintVel, 0.22f * smooth, step);
            Strafe = Damp(Strafe, Mathf.Clamp(local.x / refSpeed, -1f, 1f), ref _strafeVel, 0.15f, step);
            AirW = Damp(AirW, !player.IsOnGround() && !swimming ? 1f : 0f, ref _airVel, 0.12f, step);

            VerticalVel = velocity.y;

            bool isOnGroundOrSwimming = player.IsOnGround() || swimming;
            // On touchdown the last airborne fall speed kicks the spring: falling at 8 m/s gives
            // (8 − 2) / 12 = 0.5, so velocity gains 2.5. Falls under 2 m/s give nothing, and 14
            // m/s or more saturates.
            if (!_wasGrounded && isOnGroundOrSwimming)
            {
                float dip = Mathf.Clamp01((-_airVy - 2f) / 12f);
                if (dip > 0.02f)
                    _landVel += dip * 5f;
            }
            // Only updated while airborne, so it holds the speed just before landing.
            if (!isOnGroundOrSwimming)
                _airVy = velocity.y;
            _wasGrounded = isOnGroundOrSwimming;

            // The spring (stiffness 55, damping 11) is integrated in substeps of at most 0.01 s; a
            // 0.033 s step becomes 4 substeps of 0.00825 s. It is slightly underdamped, so it can
            // overshoot below zero, which the -0.4 clamp bounds.
            int steps = Mathf.CeilToInt(step / 0.01f);
            float sub = step / steps;
            for (int i = 0; i < steps; i++)
            {
                _landVel += (-55f * Land - 11f * _landVel) * sub;
                Land = Mathf.Clamp(Land + _landVel * sub, -0.4f, 1.2f);
            }
        }

        /// <summary>
        /// Advances Phase from footstep events of the animator returned by StrafeLegs.Feet, or from
        /// distance walked when no recent steps were seen.
        /// </summary>
        private static void StepPhase(Player player, float step, float planar, bool grounded)
        {
            float now = Time.time;
            Animator anim = StrafeLegs.Feet(FindAnimator(player));
            if (anim != null)
            {
                if (grounded && Plugin.VmFootSync.Value)
                {
                    float foot;
                    // Read failures count as 0, which skips the reading.
                    try { foot = anim.GetFloat(FootstepHash); }
                    catch (Exception) { foot = 0f; }

                    if (foot != 0f)
                    {
                        // A sign flip counts as a step only when moving over 0.3 m/s and more than
                        // 0.15 s after the last one.
                        if (_lastFoot != 0f && Mathf.Sign(foot) != Mathf.Sign(_lastFoot) && planar > 0.3f && now - _lastFootTime > 0.15f)
                        {
                            float dt = now - _lastFootTime;
                            // Gaps of 1.2 s or more are not averaged in; otherwise the interval
                            // moves halfway, so 0.4 and 0.5 give 0.45.
                            if (dt < 1.2f)
                                _stepInterval = Mathf.Lerp(_stepInterval, dt, 0.5f);
                            _lastFootTime = now;

                            // Aims Phase at the nearer of 90° or 270°, where sin(Phase) is ±1;
                            // from 100° the correction is −10°.
                            float dPlus = Mathf.DeltaAngle(Phase * Mathf.Rad2Deg, 90f);
                            float dMinus = Mathf.DeltaAngle(Phase * Mathf.Rad2Deg, 270f);
                            _phaseFix = (Mathf.Abs(dPlus) < Mathf.Abs(dMinus) ? dPlus : dMinus) * Mathf.Deg2Rad;
                        }
                        // Zero readings never overwrite _lastFoot, so the sign comparison survives
                        // frames without a value.
                        _lastFoot = foot;
                    }
                }
            }

            // Synced while the last step is within max(0.7, 2.5 × interval) seconds; an interval
            // of 0.4 gives a 1.0 s window.
            StepSynced = now - _lastFootTime < Mathf.Max(0.7f, _stepInterval * 2.5f);
            // Airborne or zero-step frames freeze Phase, but StepSynced is still refreshed.
            if (!grounded || step <= 0f)
                return;

            float omega;
            if (StepSynced)
            {
                // Half a cycle per step; an interval of 0.5 s gives 2π rad/s, scaled down below
                // 0.8 m/s.
                omega = Mathf.PI / Mathf.Clamp(_stepInterval, 0.15f, 1.2f);
                omega *= Mathf.Clamp01(planar / 0.8f);
            }
            else
            {
                float stride = Mathf.Lerp(3.4f, 4.6f, Sprint);
                // One cycle per stride of 3.4 to 4.6 m; at 4 m/s without sprint, omega ≈ 7.39
                // rad/s.
                omega = planar * (Mathf.PI * 2f / stride);
            }

            // Applies step/0.12 of the remaining correction per call, so it fades in over about
            // 0.12 s.
            float fix = _phaseFix * Mathf.Min(1f, step / 0.12f);
            _phaseFix -= fix;

            Phase = Mathf.Repeat(Phase + omega * step + fix, Mathf.PI * 2f);
            // Steps per second, since one cycle holds two steps.
            StepRate = omega / Mathf.PI;
        }

        /// <summary>
        /// Caches the animator per player; it reads the m_animator field first, falls back to the
        /// first child Animator, and looks again once the cached one is destroyed.
        /// </summary>
        private static Animator FindAnimator(Player player)
        {
            if (player == null) return null;
            if (player != _animPlayer || _animator == null)
            {
                _animPlayer = player;
                _animator = null;
                if (_animatorField == null)
                    _animatorField = AccessTools.Field(typeof(Character), "m_animator");
                if (_animatorField != null)
                    _animator = _animatorField.GetValue(player) as Animator;
                if (_animator == null)
                    _animator = player.GetComponentInChildren<Animator>();
            }
            return _animator;
        }

        /// <summary>
        /// While the body is hidden, calls SetVisible on the local player after each physics step,
        /// passing the own-shadow setting.
        /// </summary>
        private static void AfterFixedUpdate(Player __instance)
        {
            if (!BodyHidden || __instance == null || __instance != Player.m_localPlayer || _setVisible == null)
                return;
            _setVisible(__instance, Plugin.FpOwnShadow.Value);
        }

        private static void AfterCameraLateUpdate(GameCamera __instance)
        {
            try
            {
                Player player = Player.m_localPlayer;
                Camera camera = __instance != null ? __instance.GetComponent<Camera>() : null;
                // 0.09 is 0.3 squared: if anything moved the camera more than 0.3 m after Placed,
                // this frame is treated as third person.
                bool active = _placedFrame == Time.frameCount
                    && player != null
                    && camera != null
                    && (camera.transform.position - _placedPos).sqrMagnitude < 0.09f;

                ActiveLate = active;
                if (active)
                    HideBody(player);
                else
                    ShowBody();

                UpdateDepthOfField(active, camera);

                Viewmodel.LateTick(player, camera, active);
                if (active)
                    OwnShadow.Shift(player, camera);
            }
            catch (Exception ex)
            {
                // Errors are logged here so they do not propagate into the game's camera update.
                Plugin.Log.LogError("First person update failed: " + ex);
            }
        }

        /// <summary>
        /// Stores the distance and scroll before the game's camera update so AfterCameraUpdate can
        /// compare them.
        /// </summary>
        internal static void BeforeCameraUpdate(float distance)
        {
            _distBefore = distance;
            _scroll = ZInput.GetMouseScrollWheel();
        }

        internal static void AfterCameraUpdate(ref float distance, float min, float max)
        {
            if (!Plugin.Enabled.Value || !Plugin.ScrollSwitchesView.Value || Mathf.Abs(_scroll) < 0.01f || !Plugin.TakesInput()) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.InPlaceMode() || player.IsRiding() || player.IsAttached()) return;

            // Scrolling out in first person leaves it and sets a 1.6 m distance within the limits.
            // Scrolling in while already at minimum distance, before and after the update, enters
            // first person if not aiming and holding a crossbow.
            if (Wanted)
            {
                if (ActiveLate && _scroll < 0f)
                {
                    Wanted = false;
                    distance = Mathf.Clamp(1.6f, min, max);
                    Plugin.Show("Üçüncü şahıs");
                }
            }
            else if (_scroll > 0f && _distBefore <= min + 0.01f && distance <= min + 0.01f && !Aiming.IsAiming && Viewmodel.HoldsCrossbow(player))
            {
                Wanted = true;
                Plugin.Show("Birinci şahıs");
            }
        }

        private static int EquipSignature(Player player)
        {
            VisEquipment equipment = player.GetVisEquipment();
            // Returns 0 when the player has no VisEquipment.
            return equipment != null ? Viewmodel.Signature(equipment) : 0;
        }

        /// <summary>
        /// Leaves body renderers casting shadows only and fully hides renderers under either held
        /// item.
        /// </summary>
        private static void HideBody(Player player)
        {
            BodyHidden = true;

            int signature = EquipSignature(player);
            // Rescans at most every 0.1 s of unscaled time unless the equipment signature changed.
            if (Time.unscaledTime < _nextScan && signature == _equipSignature) return;
            _equipSignature = signature;
            _nextScan = Time.unscaledTime + 0.1f;

            Gone.Clear();
            // Drops destroyed renderers so the dictionary does not grow with dead entries.
            foreach (KeyValuePair<Renderer, ShadowCastingMode> pair in Hidden)
                if (pair.Key == null) Gone.Add(pair.Key);
            foreach (Renderer renderer in Gone) Hidden.Remove(renderer);

            VisEquipment equipment = player.GetVisEquipment();
            GameObject rightItem = Viewmodel.Instance(equipment, false);
            GameObject leftItem = Viewmodel.Instance(equipment, true);

            foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || Hidden.ContainsKey(renderer)) continue;

                bool effect = renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer;
                bool onHeldItem = effect && (Under(renderer.transform, rightItem) || Under(renderer.transform, leftItem));
                // Particle, trail and line renderers are left alone unless they sit under the item
                // in either hand.
                if (effect && !onHeldItem) continue;

                Hidden[renderer] = renderer.shadowCastingMode;
                // Cloth renderers cast no shadow at all when VmReceiveShadows is on.
                bool cloth = renderer.GetComponent("Cloth") != null && Plugin.VmReceiveShadows.Value;
                renderer.shadowCastingMode = cloth ? ShadowCastingMode.Off : ShadowCastingMode.ShadowsOnly;
                // Renderers already forced off are not added, so ShowBody leaves them off.
                if ((Under(renderer.transform, rightItem) || Under(renderer.transform, leftItem)) && !renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    ForcedOff.Add(renderer);
                }
            }

            foreach (Animator animator in player.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null || Animators.ContainsKey(animator)) continue;
                Animators[animator] = animator.cullingMode;
                // AlwaysAnimate keeps the body animating even though its renderers draw nothing
                // visible.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
        }

        /// <summary>
        /// True when transform is root's transform or any descendant of it; false for a null root.
        /// </summary>
        private static bool Under(Transform transform, GameObject root)
        {
            if (root == null) return false;
            Transform top = root.transform;
            for (Transform t = transform; t != null; t = t.parent)
                if (t == top) return true;
            return false;
        }

        /// <summary>
        /// Restores saved shadow modes, forced-off flags and culling modes. Resetting _nextScan
        /// makes the next HideBody rescan at once.
        /// </summary>
        private static void ShowBody()
        {
            if (!BodyHidden) return;
            BodyHidden = false;

            foreach (KeyValuePair<Renderer, ShadowCastingMode> pair in Hidden)
                if (pair.Key != null) pair.Key.shadowCastingMode = pair.Value;
            Hidden.Clear();

            foreach (Renderer renderer in ForcedOff)
                if (renderer != null) renderer.forceRenderingOff = false;
            ForcedOff.Clear();

            foreach (KeyValuePair<Animator, AnimatorCullingMode> pair in Animators)
                if (pair.Key != null) pair.Key.cullingMode = pair.Value;
            Animators.Clear();
            _nextScan = 0f;
        }

        /// <summary>
        /// Set once the profile has been inspected during the current stretch of first person.
        /// </summary>
        private static bool _dofChecked;
        private static PostProcessingProfile _dofProfile;

        /// <summary>
        /// In first person with the setting on, turns off an enabled depth of field once and
        /// remembers the profile. Otherwise it turns back on only the profile it turned off.
        /// </summary>
        private static void UpdateDepthOfField(bool firstPerson, Camera camera)
        {
            if (firstPerson && Plugin.FpNoDepthOfField.Value)
            {
                if (_dofChecked || camera == null) return;
                _dofChecked = true;

                PostProcessingBehaviour behaviour = camera.GetComponent<PostProcessingBehaviour>();
                if (behaviour == null) behaviour = camera.GetComponentInChildren<PostProcessingBehaviour>();
                if (behaviour != null && behaviour.profile != null && behaviour.profile.depthOfField.enabled)
                {
                    _dofProfile = behaviour.profile;
                    _dofProfile.depthOfField.enabled = false;
                }
            }
            else
            {
                _dofChecked = false;
                if (_dofProfile != null)
                {
                    _dofProfile.depthOfField.enabled = true;
                    _dofProfile = null;
                }
            }
        }

        /// <summary>
        /// Undoes body hiding, depth of field, viewmodels and the shadow shift.
        /// </summary>
        internal static void Shutdown()
        {
            ShowBody();
            UpdateDepthOfField(false, null);
            Viewmodel.DestroyAll();
            OwnShadow.Shutdown();
        }
    }
}
