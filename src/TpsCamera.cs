/*
 * Takes over Valheim's GameCamera through Harmony hooks to give a shoulder camera with aim
 * blending, wall collision, an automatic shoulder swap, a separate riding camera, and sprint,
 * recoil and shake effects. BeforeUpdate clears Active. PlaceCamera rewrites the position and
 * rotation that GetCameraPosition produced and sets Active when it does so. AfterUpdate then reads
 * Active to pick the field of view. All state is static and carries over between calls, and
 * smoothing is driven by the frame counter so that a second update in one frame does not advance
 * it. First person placement is handed to FpsCamera and zoom bookkeeping to Zoom.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace VelraVia
{
  internal static class TpsCamera
  {
    /// <summary>
    /// Gap in metres kept between the camera and any surface it hits; it is subtracted from hit
    /// distances in Sweep, Room and the backward cast.
    /// </summary>
    const float WallGap = 0.03f;
    /// <summary>
    /// SideBlocked is the clear share of the sideways sweep below which the chosen shoulder counts
    /// as blocked. SideFree is the clear share the other side must reach. The two times are the
    /// seconds that clearance must hold before swapping over and before swapping back.
    /// </summary>
    const float SideBlocked = 0.5f;
    const float SideFree = 0.9f;
    const float SwapAfter = 0.25f;
    const float SwapBackAfter = 0.6f;

    /// <summary>
    /// Set to true by PlaceCamera whenever it positions the camera, and reset at the start of every
    /// update, so AfterUpdate can tell whether this mod placed the camera.
    /// </summary>
    internal static bool Active;
    internal static float AimBlend;   // 0 = normal, 1 = fully aimed

    /// <summary>
    /// Bound in Apply. While it is null, PlaceCamera leaves Valheim's camera untouched.
    /// </summary>
    static Func<GameCamera, Vector3> _offsetedEyePos;
    /// <summary>
    /// True once the full third-person path has run. When it is false, the next placement re-seeds
    /// _dist and _coll instead of smoothing from stale values.
    /// </summary>
    static bool _entered;
    static bool _fromFps;
    static float _shoulder;   // 0 = centered, 1 = full shoulder offset
    static float _shoulderVel;
    static float _aimVel;
    static float _sign = 1f;  // +1 right shoulder, -1 left
    static float _signVel;
    static float _distVel;
    static float _coll;       // applied camera distance behind the character
    static float _collVel;
    /// <summary>
    /// While true, _coll eases back out after a wall instead of jumping to the free distance.
    /// </summary>
    static bool _recovering;
    /// <summary>
    /// _swapped flips the shoulder side. _swapTimer counts the seconds the swap condition has held
    /// without a break.
    /// </summary>
    static bool _swapped;
    static float _swapTimer;

    // Feel
    static float _sprintFov;
    static float _sprintFovVel;
    /// <summary>
    /// Each effect has a target that decays and an applied value that chases it. _trauma decays
    /// linearly by itself.
    /// </summary>
    static float _kickTarget;
    static float _kick;
    static float _trauma;
    static float _punchTarget;
    static float _punch;
    static bool _rangedKnown;
    static bool _wasRanged;

    /// <summary>
    /// Last frame in which smoothing advanced. The distance fields use -1 to mean not yet known.
    /// </summary>
    static int _frame = -1;
    static float _dist = -1f;
    static float _normalDistance = -1f;
    static float _rangedDistance = -1f;
    static bool _logged;

    // Riding camera: its own mode, independent of the on-foot one
    static bool _mountEntered;
    static Character _mount;
    static Vector3 _mountLocal;       // pivot relative to the mount, in its yaw frame
    static Vector3 _mountLocalVel;
    static Vector3 _mountPivot;
    static Vector3 _mountPivotVel;
    static Vector3 _mountLastRoot;
    static float _mountSpeed;
    static float _mountPull;          // smoothed speed signal
    static float _mountPullVel;
    /// <summary>
    /// Stored zoom distances; a value of zero or less means there is nothing to restore.
    /// </summary>
    static float _beforeMountDistance = -1f;
    static float _mountDistance = -1f;
    static bool _mountKnown;
    static bool _wasMounted;

    /// <summary>
    /// Looks up the private eye-position method first. If it is missing, no hooks are installed at
    /// all and the camera stays as it is in Valheim.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
      var m = AccessTools.Method(typeof(GameCamera), "GetOffsetedEyePos");
      if (m == null)
      {
        Plugin.Log.LogError("GameCamera.GetOffsetedEyePos not found. Valheim may have changed; the camera stays as in Valheim.");
        return;
      }
      _offsetedEyePos = AccessTools.MethodDelegate<Func<GameCamera, Vector3>>(m);

      // The ___m_ parameters of the hook methods are Harmony field injections of GameCamera's
      // private fields, and the ref ones write back to those fields.
      Plugin.PatchMethod(harmony, typeof(GameCamera), "UpdateCamera",
        typeof(TpsCamera), "BeforeUpdate", "AfterUpdate", Priority.Normal);
      Plugin.PatchMethod(harmony, typeof(GameCamera), "GetCameraPosition",
        typeof(TpsCamera), null, "PlaceCamera", Priority.High);
    }

    /// <summary>
    /// Called from outside to reset state: the auto swap, and the remembered ranged and riding
    /// distances, which makes the next switch use the configured zoom.
    /// </summary>
    internal static void ClearAutoSwap() { _swapped = false; _swapTimer = 0f; }
    internal static void ForgetRangedZoom() { _rangedDistance = -1f; }
    internal static void ForgetMountZoom() { _mountDistance = -1f; }

    /// <summary>
    /// Kicks stack but are capped at 8 degrees: a target of 6 plus a kick of 5 gives 8.
    /// </summary>
    internal static void AddKick(float degrees) { _kickTarget = Mathf.Min(_kickTarget + degrees, 8f); }

    /// <summary>
    /// Trauma stays in 0..1 and the FOV punch target is capped at 10 degrees.
    /// </summary>
    internal static void AddShotShake(float trauma, float punch)
    {
      _trauma = Mathf.Clamp01(_trauma + trauma);
      _punchTarget = Mathf.Min(_punchTarget + punch, 10f);
    }

    // Smooth [-1, 1] noise. A lane feeds the same noise field to every axis.
    static float Noise(int lane, float time)
    {
      // Maps Perlin output from 0..1 to -1..1. The lane shifts the x sample, for example to 0.5
      // for lane 0 and 17.81 for lane 1, so each axis reads a different part of the field.
      return Mathf.PerlinNoise(lane * 17.31f + 0.5f, time) * 2f - 1f;
    }

    /// <summary>
    /// Clears both Active flags before Valheim computes the camera, so stale values from the
    /// previous update cannot leak into AfterUpdate.
    /// </summary>
    static void BeforeUpdate(GameCamera __instance, float ___m_distance)
    {
      Active = false;
      FpsCamera.Active = false;
      Zoom.BeforeCameraUpdate(__instance, ___m_distance);
      FpsCamera.BeforeCameraUpdate(___m_distance);
    }

    /// <summary>
    /// Runs the first-person and zoom bookkeeping first, then sets the field of view on both the
    /// main and sky cameras.
    /// </summary>
    static void AfterUpdate(GameCamera __instance, Camera ___m_camera, Camera ___m_skyCamera, float ___m_fov, bool ___m_freeFly,
      ref float ___m_distance, float ___m_minDistance, float ___m_maxDistance)
    {
      FpsCamera.AfterCameraUpdate(ref ___m_distance, ___m_minDistance, ___m_maxDistance);
      Zoom.AfterCameraUpdate(__instance, ref ___m_distance, ___m_minDistance);

      if (___m_freeFly || ___m_camera == null) return;

      float baseFov = Plugin.Enabled.Value && Plugin.TpsFov.Value > 1f ? Plugin.TpsFov.Value : ___m_fov;
      // When the camera was not placed here, only the configured third-person FOV is applied, and
      // only if it differs from Valheim's value.
      if (!Active)
      {
        if (baseFov != ___m_fov)
        {
          ___m_camera.fieldOfView = baseFov;
          if (___m_skyCamera != null) ___m_skyCamera.fieldOfView = baseFov;
        }
        return;
      }

      float fov;
      if (FpsCamera.Active)
      {
        // First person has its own FOV and aim zoom,
        // and the shot punch moves with its own strength setting.
        float first = Plugin.FpFov.Value > 1f ? Plugin.FpFov.Value : ___m_fov;
        // Aiming scales the FOV, sprint widens it only while not aiming, and the punch narrows it.
        // For example, 90 with an aim zoom of 0.8 at AimBlend 1 gives 72.
        fov = first * Mathf.Lerp(1f, FpsCamera.AimZoom(), AimBlend)
          + _sprintFov * (1f - AimBlend) - _punch * Plugin.FpShake.Value;
      }
      else
        fov = baseFov * Mathf.Lerp(1f, Plugin.AimZoom.Value, AimBlend) + _sprintFov * (1f - AimBlend) - _punch;
      // Keeps large sprint or punch values from producing an unusable FOV.
      fov = Mathf.Clamp(fov, 10f, 150f);
      ___m_camera.fieldOfView = fov;
      if (___m_skyCamera != null) ___m_skyCamera.fieldOfView = fov;
    }

    // SmoothDamp with a time the user can set to zero for an instant change
    static float Damp(float current, float target, ref float velocity, float time, float dt)
    {
      // A zero dt returns the current value, so the second update in a frame does not move
      // anything.
      if (dt <= 0f) return current;
      if (time <= 0.001f) { velocity = 0f; return target; }
      return Mathf.SmoothDamp(current, target, ref velocity, time, float.PositiveInfinity, dt);
    }

    static float Smooth01(float x)
    {
      // Hermite ease on 0..1: 0.25 gives 0.15625, 0.5 gives 0.5, and inputs outside the range are
      // clamped.
      x = Mathf.Clamp01(x);
      return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Replaces the camera position computed by Valheim. Rotation is only altered by recoil and
    /// shake. The ref distance may be rewritten by the zoom switches.
    /// </summary>
    static void PlaceCamera(GameCamera __instance, float dt,
      ref Vector3 pos, ref Quaternion rot,
      ref float ___m_distance, float ___m_minDistance, float ___m_maxDistance,
      LayerMask ___m_blockCameraMask, float ___m_minWaterDistance, bool ___m_smoothYTilt,
      Camera ___m_camera, float ___m_nearClipPlaneMin, float ___m_nearClipPlaneMax,
      ref bool ___m_waterClipping, Vector3 ___m_3rdOffset, float ___m_raycastWidth)
    {
      Active = false;
      Player player = Player.m_localPlayer;
      if (_offsetedEyePos == null || player == null || player.m_eye == null || !Plugin.Enabled.Value)
      {
        _entered = false; AimBlend = 0f; return;
      }

      // Riding uses its own camera mode only when enabled and not switched off by the user.
      bool mounted = Plugin.MountCamera.Value && !Plugin.UserOff && player.IsRiding();
      if (!mounted) _mountEntered = false;

      // UpdateCamera ticks twice per frame; the smoothing must use the real time once.
      float step = Time.frameCount != _frame ? dt : 0f;
      _frame = Time.frameCount;

      // First person takes over entirely. The shoulder is zeroed so that returning to third person
      // starts centered.
      if (FpsCamera.Allowed(player, player.IsRiding()))
      {
        float target = Aiming.AimTarget(player);
        // Separate in and out times are chosen by whether the target is above or below the current
        // blend.
        AimBlend = Mathf.Clamp01(Damp(AimBlend, target, ref _aimVel, target > AimBlend ? Plugin.FpAimInTime.Value : Plugin.FpAimOutTime.Value, step));
        _shoulder = 0f;
        _shoulderVel = 0f;
        // First person takes a smaller share of the sprint FOV.
        bool runFirst = player.IsRunning() && AimBlend < 0.5f;
        _sprintFov = Damp(_sprintFov, runFirst ? Plugin.SprintFov.Value * 0.6f : 0f, ref _sprintFovVel, 0.35f, step);
        StepFeel(step);
        FpsCamera.Place(player, step, ref pos, ref rot,
          ___m_camera, ___m_minWaterDistance, ref ___m_waterClipping, ___m_blockCameraMask.value);
        ApplyFeel(ref pos, ref rot, Plugin.FpShake.Value);
        FpsCamera.Placed(pos);
        Active = true;
        _entered = false;
        _fromFps = true;
        return;
      }

      // In these states the camera is left to Valheim. Being attached to something other than a
      // mount counts as well.
      if (___m_distance <= 0f || player.IsDead() || player.InIntro() || player.InBed() || (player.IsAttached() && !mounted) || player.InCutscene())
      {
        _entered = false; AimBlend = 0f; return;
      }

      if (!_logged)
      {
        _logged = true;
        Plugin.Log.LogInfo($"Camera: Valheim offset {___m_3rdOffset}, distance {___m_minDistance}-{___m_maxDistance}, ray width {___m_raycastWidth}, near clip {___m_nearClipPlaneMin}-{___m_nearClipPlaneMax}.");
      }

      // The zoom switches run before the distance is read, so the Dynamic mode and _dist already
      // see the swapped distance.
      SwitchMountZoom(mounted, ref ___m_distance, ___m_minDistance, ___m_maxDistance);
      ItemDrop.ItemData weapon = player.GetCurrentWeapon();
      bool ranged = !mounted && Aiming.IsAimWeapon(weapon);
      if (!mounted) SwitchRangedZoom(ranged, ref ___m_distance, ___m_minDistance, ___m_maxDistance);

      var mode = mounted ? CameraMode.Centered : Plugin.CurrentMode(ranged);

      // Shoulder amount 0..1
      float targetShoulder;
      switch (mode)
      {
        case CameraMode.Shoulder:
          targetShoulder = 1f;
          break;

        case CameraMode.Dynamic:
          float near = Plugin.DynamicNear.Value;
          float far = Mathf.Max(near + 0.5f, Plugin.DynamicFar.Value);
          // For example, near 2, far 6 and distance 4 give 0.5, then Smooth01 gives a shoulder
          // target of 0.5. At or below near the target is 1, at or above far it is 0. Keeping far
          // at least 0.5 above near avoids dividing by zero.
          targetShoulder = 1f - Smooth01((___m_distance - near) / (far - near));
          break;

        default:
          targetShoulder = 0f;
          break;
      }

      if (Plugin.CenterWhileBuilding.Value && player.InPlaceMode())
        targetShoulder = 0f;

      // Aiming blends towards a fixed smaller distance on the shoulder
      float targetAim = mounted ? 0f : Aiming.AimTarget(player);
      float time = Plugin.BlendTime.Value;
      // On entry the smoothed distance jumps to the current one, so it does not glide in from an
      // old value.
      if (!_entered)
      {
        _dist = ___m_distance; _distVel = 0f;
      }
      AimBlend = Mathf.Clamp01(Damp(AimBlend, targetAim, ref _aimVel, targetAim > AimBlend ? Plugin.AimInTime.Value : Plugin.AimOutTime.Value, step));
      _shoulder = Mathf.Clamp01(Damp(_shoulder, targetShoulder, ref _shoulderVel, time, step));

      // Side from the setting, flipped while auto-swapped, blended smoothly.
      float wanted = Plugin.Shoulder.Value == ShoulderSide.Left ? -1f : 1f;
      float targetSign = wanted * (_swapped ? -1f : 1f);
      // The sign passes through zero while swapping, so the camera sweeps across the center rather
      // than jumping sides.
      _sign = Mathf.Clamp(Damp(_sign, targetSign, ref _signVel, time, step), -1f, 1f);

      // Target distance smoothed for a free mouse wheel
      _dist = Damp(_dist, ___m_distance, ref _distVel, Plugin.ZoomSmoothing.Value, step);

      // Feel: sprint or mount FOV
      float fovBoost;
      if (mounted)
      {
        // The mount's speed widens the FOV and, smoothed, pulls the camera back.
        float speed = MountSpeed(player, step);
        // The speed pull is smoothed over 0.8 s, which keeps speed bursts from jerking the
        // distance.
        _mountPull = Damp(_mountPull, speed, ref _mountPullVel, 0.8f, step);
        fovBoost = Plugin.MountFov.Value * speed;
      }
      else
      {
        bool runNow = player.IsRunning() && AimBlend < 0.5f && mode != CameraMode.Vanilla;
        fovBoost = runNow ? Plugin.SprintFov.Value : 0f;
        _mountPull = 0f;
        _mountPullVel = 0f;
      }
      _sprintFov = Damp(_sprintFov, fovBoost, ref _sprintFovVel, mounted ? 0.7f : 0.35f, step);
      StepFeel(step);

      // Once every effect has settled in Vanilla mode, control goes back to Valheim's own
      // position, and the state resets so the next entry re-seeds.
      if (!mounted && mode == CameraMode.Vanilla && _shoulder < 0.002f && AimBlend < 0.002f && targetAim <= 0f &&
          _sprintFov < 0.01f && _kick < 0.01f && _trauma < 0.01f && _punch < 0.01f)
      {
        _shoulder = 0f; AimBlend = 0f; _dist = ___m_distance; _entered = false;
        return;
      }

      Vector3 eyePos = player.m_eye.position;
      // On foot the pivot is Valheim's offset eye position. Riding uses the stabilized mount
      // pivot.
      Vector3 pivot = mounted ? MountPivot(__instance, player, step) : _offsetedEyePos(__instance);

      Vector3 back = -player.m_eye.forward;
      Vector3 right = player.m_eye.right;
      // Sideways is flattened to the horizontal. When looking straight up or down it falls back to
      // the player's own right.
      right.y = 0f;
      if (right.sqrMagnitude < 0.0001f) right = player.transform.right;
      right.Normalize();

      // Distance wanted, before wall checks
      float distWanted = _dist + (mounted ? Plugin.MountSpeedDistance.Value * _mountPull : 0f);
      // back.y is negative when the eye looks upward. Valheim's Utils.SmoothStep over 0 to -0.5
      // then pulls the distance toward 1.5.
      if (___m_smoothYTilt)
        distWanted = Mathf.Lerp(distWanted, 1.5f, Utils.SmoothStep(0f, -0.5f, back.y));
      distWanted = Mathf.Lerp(distWanted, Plugin.AimDistance.Value, AimBlend);

      // With shoulder 1, SideOffset 0.6, AimSide 0.8 and AimBlend 0.5, the side is 0.7.
      float side = Mathf.Lerp(_shoulder * Plugin.SideOffset.Value, Plugin.AimSide.Value, AimBlend);
      float height = Mathf.Lerp(_shoulder * Plugin.HeightOffset.Value, Plugin.AimHeight.Value, AimBlend);

      int mask = ___m_blockCameraMask.value;
      float radius = Plugin.CollisionRadius.Value;

      // Sweep from the eye to the raised pivot, then sideways, so the camera
      // stops at walls instead of passing through them.
      float free;
      Vector3 raised = Sweep(eyePos, pivot + Vector3.up * height, radius, mask, out free);
      // free is overwritten by this second sweep, so it measures only the sideways clearance, and
      // that value feeds the auto swap.
      Vector3 eye = Sweep(raised, raised + right * (side * _sign), radius, mask, out free);

      UpdateAutoSwap(raised, right, side, free, radius, mask, step);

      // Wall along the view direction
      float dist = distWanted;
      bool blocked = false;
      // The sphere cast stops the camera WallGap short of the first hit behind the shoulder point.
      if (dist > 0.01f && Physics.SphereCast(eye, radius, back, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
      {
        dist = Mathf.Max(0f, hit.distance - WallGap);
        blocked = true;
      }

      // First placement starts at the previous camera position, or close in after first person
      if (!_entered)
      {
        // After first person the camera starts 0.4 m out and slides back. Otherwise it starts at
        // Valheim's last distance, so entry does not jump.
        _coll = Mathf.Min(dist, _fromFps ? 0.4f : Vector3.Distance(eye, pos));
        _collVel = 0f;
        _recovering = _fromFps || _coll < dist - 0.02f;
        _fromFps = false;
      }

      // Walls pull the camera in instantly. It only slides back out when recovering, so a blocked
      // view never lags inside geometry.
      if (dist <= _coll)
      {
        // Wall closer: snap in instantly
        _coll = dist; _collVel = 0f;
        _recovering = blocked;
      }
      else if (_recovering)
      {
        // Smooth slide back out
        _coll = Damp(_coll, dist, ref _collVel, Plugin.WallRecoverTime.Value, step);
        // Recovery ends within 2 cm of the target, unless the cast is still blocked.
        if (dist - _coll < 0.02f && !blocked) _recovering = false;
      }
      else
      {
        // Without recovery, distance changes from the wheel follow directly, since _dist is
        // already smoothed.
        _coll = dist;
      }

      Vector3 camera = eye + back * _coll;

      // Keep the camera above water
      float liquid = Floating.GetLiquidLevel(camera);
      // Lifts the camera to the minimum height above the liquid and reports water clipping to
      // Valheim.
      if (camera.y < liquid + ___m_minWaterDistance)
      {
        camera.y = liquid + ___m_minWaterDistance;
        ___m_waterClipping = true;
      }
      else
      {
        ___m_waterClipping = false;
      }

      // Near clip: shrink when something is close, otherwise keep Valheim's value.
      if (___m_camera != null)
      {
        float near = ___m_nearClipPlaneMax;
        Vector3 toCam = camera - pivot;
        toCam = toCam.sqrMagnitude > 0.0001f ? toCam.normalized : back;
        // The test sphere sits one max-near-clip radius back toward the pivot. Any overlap, or
        // water clipping, switches to the minimum near clip.
        if (___m_waterClipping || Physics.CheckSphere(camera - toCam * ___m_nearClipPlaneMax, ___m_nearClipPlaneMax, mask))
          near = ___m_nearClipPlaneMin;

        // Assigns only on change to avoid setting the camera every frame.
        if (___m_camera.nearClipPlane != near) ___m_camera.nearClipPlane = near;
      }

      // Recoil and shake are applied at full strength here, while first person uses its own shake
      // scale.
      ApplyFeel(ref camera, ref rot, 1f);
      pos = camera;
      Active = true;
      _entered = true;
    }

    /// <summary>
    /// With a step of 0 every factor is 0, so nothing decays on the second update of a frame.
    /// Trauma of 1 runs out after about 0.56 s.
    /// </summary>
    static void StepFeel(float step)
    {
      // Targets decay; the applied values follow them quickly.
      _kickTarget = Mathf.Lerp(_kickTarget, 0f, 1f - Mathf.Exp(-9f * step));
      _kick = Mathf.Lerp(_kick, _kickTarget, 1f - Mathf.Exp(-35f * step));
      _trauma = Mathf.Max(0f, _trauma - step * 1.8f);
      _punchTarget = Mathf.Lerp(_punchTarget, 0f, 1f - Mathf.Exp(-10f * step));
      _punch = Mathf.Lerp(_punch, _punchTarget, 1f - Mathf.Exp(-40f * step));
    }

    static void ApplyFeel(ref Vector3 camera, ref Quaternion rot, float scale)
    {
      // A strength of zero or less disables both the kick and the shake.
      if (scale <= 0f) return;

      // Kick: pitch the view up.
      if (_kick > 0.001f)
        rot = rot * Quaternion.Euler(-_kick * scale, 0f, 0f);

      // Shake, squared so small trauma stays subtle.
      if (_trauma > 0.001f)
      {
        // Squaring means trauma 0.5 gives only 0.25 of the full shake.
        float amount = _trauma * _trauma * scale;
        float time = Time.unscaledTime * 22f;
        rot = rot * Quaternion.Euler(
          3f * amount * Noise(0, time),
          3f * amount * Noise(1, time),
          2f * amount * Noise(2, time));
        // The position jitter is at most 5 cm times the amount, along the shaken camera's right
        // and up axes.
        camera = camera + rot * new Vector3(Noise(3, time), Noise(4, time), 0f) * (0.05f * amount);
      }
    }

    // The point the mount camera stands behind: the rider's eye held in the
    // mount's yaw frame, with its bounce and its follow smoothed.
    static Vector3 MountPivot(GameCamera camera, Player player, float step)
    {
      // Without a saddle or a mount, the pivot falls back to Valheim's eye position.
      Sadle sadle = player.GetDoodadController() as Sadle;
      Character mount = sadle != null ? sadle.GetCharacter() : null;
      if (mount == null) return _offsetedEyePos(camera);

      Vector3 root = mount.transform.position;
      Vector3 forward = mount.transform.forward;
      forward.y = 0f;
      Quaternion yaw = forward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(forward) : Quaternion.identity;

      // The rider's eye, raised by the configured height, is expressed relative to the mount root
      // in its flat yaw frame, so turning does not count as motion.
      Vector3 want = Quaternion.Inverse(yaw) * (player.m_eye.position + Vector3.up * Plugin.MountHeight.Value - root);

      // A new ride or a different mount re-seeds the pivot at the target with zero velocity.
      if (!_mountEntered || mount != _mount)
      {
        _mount = mount;
        _mountEntered = true;
        _mountLocal = want;
        _mountLocalVel = Vector3.zero;
        _mountPivot = root + yaw * want;
        _mountPivotVel = Vector3.zero;
        _mountLastRoot = root;
        _mountSpeed = 0f;
      }

      if (step > 0f)
      {
        float bounce = Plugin.MountBounceSmoothing.Value;
        // Smoothing in the local frame damps the saddle bounce, while the follow smoothing below
        // handles world motion.
        _mountLocal = bounce > 0.001f
          ? Vector3.SmoothDamp(_mountLocal, want, ref _mountLocalVel, bounce, float.PositiveInfinity, step)
          : want;
      }

      Vector3 wanted = root + yaw * _mountLocal;
      float follow = Plugin.MountFollowTime.Value;
      // A follow time near zero makes the pivot track the target rigidly.
      if (follow <= 0.001f)
      {
        _mountPivot = wanted;
        _mountPivotVel = Vector3.zero;
      }
      else if (step > 0f)
        _mountPivot = Vector3.SmoothDamp(_mountPivot, wanted, ref _mountPivotVel, follow, float.PositiveInfinity, step);

      // Never lag behind by more than a few metres, whatever the settings say
      if ((_mountPivot - wanted).sqrMagnitude > 25f)
      {
        _mountPivot = wanted;
        _mountPivotVel = Vector3.zero;
      }

      return _mountPivot;
    }

    // How fast the mount moves over the ground, smoothed, as a 0..1 share
    // of its run speed.
    static float MountSpeed(Player player, float step)
    {
      Sadle sadle = player.GetDoodadController() as Sadle;
      Character mount = sadle != null ? sadle.GetCharacter() : null;
      if (mount == null) return 0f;

      // Speed is measured only between frames with the same mount. The last root is updated every
      // call, so a new mount starts from its own position.
      if (step > 0f && _mountEntered && mount == _mount)
      {
        Vector3 delta = mount.transform.position - _mountLastRoot;
        delta.y = 0f;
        // Horizontal speed is capped at 40 m/s to limit jumps caused by teleports.
        float now = Mathf.Min(delta.magnitude / step, 40f);
        _mountSpeed = Mathf.Lerp(_mountSpeed, now, 1f - Mathf.Exp(-4f * step));
      }
      _mountLastRoot = mount.transform.position;

      // For example, 5 m/s at a run speed of 10 gives 0.5. The divisor is never below 2.
      return Mathf.Clamp01(_mountSpeed / Mathf.Max(2f, mount.m_runSpeed));
    }

    // Own distance while riding: the on-foot distance is kept in
    // _beforeMountDistance and comes back on dismount.
    static void SwitchMountZoom(bool riding, ref float distance, float min, float max)
    {
      float want = Plugin.MountZoom.Value;
      if (!_mountKnown)
      {
        _mountKnown = true;
        _wasMounted = riding;
        if (riding && want > 0f)
        {
          _beforeMountDistance = distance;
          distance = Mathf.Clamp(want, min, max);
        }
        return;
      }

      if (riding == _wasMounted) return;
      _wasMounted = riding;
      // With the riding zoom disabled, the state is still tracked but the distance stays as it is.
      if (want <= 0f) return;

      if (riding)
      {
        _beforeMountDistance = distance;
        // A distance remembered from the last ride takes priority over the configured zoom.
        distance = Mathf.Clamp(_mountDistance > 0f ? _mountDistance : want, min, max);
      }
      else
      {
        _mountDistance = distance;
        if (_beforeMountDistance > 0f) distance = Mathf.Clamp(_beforeMountDistance, min, max);
      }
    }

    // Sphere sweep from one point to another that stops short of a wall;
    // free is the share of the way that was clear.
    static Vector3 Sweep(Vector3 from, Vector3 to, float radius, int mask, out float free)
    {
      free = 1f;

      Vector3 delta = to - from;
      float length = delta.magnitude;
      if (length < 0.001f) return to;

      Vector3 dir = delta / length;

      if (Physics.SphereCast(from, radius, dir, out RaycastHit hit, length, mask, QueryTriggerInteraction.Ignore))
      {
        float stop = Mathf.Max(0f, hit.distance - WallGap);
        free = stop / length;
        return from + dir * stop;
      }

      return to;
    }

    // Share of a sweep in a direction that is clear
    static float Room(Vector3 from, Vector3 direction, float length, float radius, int mask)
    {
      // A zero-length sweep counts as fully clear.
      if (length < 0.001f) return 1f;
      if (!Physics.SphereCast(from, radius, direction, out RaycastHit hit, length, mask, QueryTriggerInteraction.Ignore))
        return 1f;
      return Mathf.Max(0f, hit.distance - WallGap) / length;
    }

    // Swaps to the other shoulder when the chosen side is blocked and the other
    // stays free for a moment, and back once the chosen side is free again.
    static void UpdateAutoSwap(Vector3 raised, Vector3 right, float sideAmount, float freeNow,
      float radius, int mask, float step)
    {
      // Offsets under 0.15 m are too small for a swap, so the state resets.
      if (!Plugin.AutoSwap.Value || sideAmount < 0.15f)
      {
        _swapped = false;
        _swapTimer = 0f;
        return;
      }

      float wanted = Plugin.Shoulder.Value == ShoulderSide.Left ? -1f : 1f;
      if (!_swapped)
      {
        // The swap waits until the sign has settled on the chosen side and its sideways sweep is
        // less than half clear.
        if (_sign * wanted < 0.9f || freeNow >= SideBlocked)
        {
          _swapTimer = 0f;
          return;
        }
        // Probes the opposite shoulder. At a step of 1/60 s, 15 clear frames in a row are needed
        // to reach 0.25 s.
        float room = Room(raised, right * -wanted, sideAmount, radius, mask);
        _swapTimer = room >= SideFree ? _swapTimer + step : 0f;
        if (_swapTimer >= SwapAfter)
        {
          _swapped = true;
          _swapTimer = 0f;
        }
      }
      else
      {
        // When swapped, this probes the chosen side and swaps back once it has stayed free for 0.6
        // s.
        float room = Room(raised, right * wanted, sideAmount, radius, mask);
        _swapTimer = room >= SideFree ? _swapTimer + step : 0f;
        if (_swapTimer >= SwapBackAfter)
        {
          _swapped = false;
          _swapTimer = 0f;
        }
      }
    }

    // Own distance for ranged weapons, restored when switching back
    static void SwitchRangedZoom(bool ranged, ref float distance, float min, float max)
    {
      float want = Plugin.RangedZoom.Value;

      if (!_rangedKnown)
      {
        _rangedKnown = true;
        _wasRanged = ranged;
        if (ranged && want > 0f)
        {
          _normalDistance = distance;
          distance = Mathf.Clamp(want, min, max);
        }
        return;
      }

      if (ranged == _wasRanged) return;
      _wasRanged = ranged;
      if (want <= 0f) return;

      if (ranged)
      {
        _normalDistance = distance;
        distance = Mathf.Clamp(_rangedDistance > 0f ? _rangedDistance : want, min, max);
      }
      else
      {
        _rangedDistance = distance;
        if (_normalDistance > 0f) distance = Mathf.Clamp(_normalDistance, min, max);
      }
    }
  }
}
