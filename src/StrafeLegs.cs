/*
 * Makes the local player's legs take a sideways strafe step while walking with a crossbow. Tick
 * runs each frame with the player. It builds or discards a stripped animator clone, eases a 0–1
 * blend weight toward how sideways the walk is, and copies the walk parameters onto the clone.
 * LateTick, a postfix on the camera's LateUpdate, reads that weight and turns the real leg bones
 * and hips toward the clone's. Two footstep patches briefly swap the clone's animator in while it
 * is stepping. All state is static and shared: Destroy resets the clone, and a failure latches the
 * feature off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelraVia
{
    // The strafe walk setting. A stripped copy of the player's animator plays the blocking walk,
    // driven with the same walk values, and its leg bones and hips are laid onto the player's by
    // how far the walk turns sideways. While the copy is stepping, the footstep check reads the
    // copy's animator, so the step sounds follow the strafe walk.
    internal static class StrafeLegs
    {
        /// <summary>
        /// Parent of the clone, kept across scene loads. Destroy leaves it in place; only Shutdown
        /// removes it.
        /// </summary>
        private static GameObject _root;
        private static GameObject _shadow;
        private static Animator _shadowAnimator;
        private static Animator _real;
        private static Player _player;
        private static Transform[] _realBones;
        private static Transform[] _shadowBones;
        private static Transform _realHips;
        private static Transform _shadowHips;
        private static Transform _realSpine;
        /// <summary>
        /// Set by UseShadowFeet so that UseRealFeet restores only after an actual swap.
        /// </summary>
        private static bool _swapped;
        /// <summary>
        /// The real animator recorded in Build, written back into FootStep after the swapped call.
        /// </summary>
        private static Animator _swapReal;
        /// <summary>
        /// Time.time of the last frame the clone's footstep value was nonzero. Starting at -10
        /// keeps HasFeet false until the first step, since even at Time.time 0 the gap is 10
        /// seconds.
        /// </summary>
        private static float _shadowFootTime = -10f;

        // The bones that change between the two walks: legs and feet, both sides.
        private static readonly HumanBodyBones[] LegBones = new HumanBodyBones[]
        {
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, HumanBodyBones.RightToes
        };

        /// <summary>
        /// Parameter hashes are computed once and compared against the controller's parameter list
        /// in Build.
        /// </summary>
        private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
        private static readonly int SidewaySpeed = Animator.StringToHash("sideway_speed");
        private static readonly int Footstep = Animator.StringToHash("footstep");
        private static readonly int Blocking = Animator.StringToHash("blocking");

        // Values copied from the player's animator to the copy.
        private static readonly int[] Floats = {ForwardSpeed, SidewaySpeed, Animator.StringToHash("slope_angle"), Animator.StringToHash("statef")};
        private static readonly int[] Bools = {Animator.StringToHash("inWater"), Animator.StringToHash("onGround"), Animator.StringToHash("falling"), Animator.StringToHash("slipping"), Animator.StringToHash("crouching"), Animator.StringToHash("encumbered")};
        private static readonly int[] Ints = {Animator.StringToHash("statei")};
        /// <summary>
        /// The subsets of Floats, Bools and Ints that the clone's controller really has with the
        /// matching type, filled in Build.
        /// </summary>
        private static HashSet<int> _floatOk;
        private static HashSet<int> _boolOk;
        private static HashSet<int> _intOk;
        /// <summary>
        /// True when the controller has a Bool named blocking. Build fails without it, because Tick
        /// forces that value to play the blocking walk.
        /// </summary>
        private static bool _hasBlocking;

        /// <summary>
        /// Blend weight between the real legs (0) and the clone's legs (1). _weightVel is the
        /// velocity SmoothDamp carries between frames.
        /// </summary>
        private static float _weight;
        private static float _weightVel;
        /// <summary>
        /// Once set, Tick treats the player as unarmed, so no clone is built again even after
        /// Destroy.
        /// </summary>
        private static bool _failed;
        private static bool _logged;
        /// <summary>
        /// Cached delegate for Player.AlwaysRotateCamera. _noAlwaysRotate records a failed lookup
        /// so reflection is not retried every frame.
        /// </summary>
        private static Func<Player, bool> _alwaysRotate;
        private static bool _noAlwaysRotate;

        /// <summary>
        /// Requires a live, active clone and a weight above 0.01, the same threshold below which
        /// Tick snaps the weight to zero.
        /// </summary>
        internal static bool Active
        {
            get { return _weight > 0.01f && _shadowAnimator != null && _shadow != null && _shadow.activeSelf; }
        }

        /// <summary>
        /// True within 0.6 s of the clone's last footstep. For example, a step at 10.0 s keeps this
        /// true at 10.5 s and false at 10.7 s.
        /// </summary>
        private static bool HasFeet
        {
            get { return Time.time - _shadowFootTime < 0.6f; }
        }

        /// <summary>
        /// The camera postfix is registered through Plugin.PatchMethod. The footstep patch is
        /// optional: if it is missing or fails, the legs still strafe and only the step sounds keep
        /// the real walk's timing.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            Plugin.PatchMethod(harmony, typeof(GameCamera), "LateUpdate", typeof(StrafeLegs), null, "LateTick", Priority.High);
            try
            {
                MethodInfo target = AccessTools.Method(typeof(FootStep), "UpdateFootstepCurveTrigger");
                if (target == null)
                {
                    Plugin.Log.LogWarning("FootStep.UpdateFootstepCurveTrigger not found: footstep sounds keep the crossbow walk's timing.");
                    return;
                }

                HarmonyMethod before = new HarmonyMethod(typeof(StrafeLegs).GetMethod(nameof(UseShadowFeet), BindingFlags.Static | BindingFlags.NonPublic));
                HarmonyMethod after = new HarmonyMethod(typeof(StrafeLegs).GetMethod(nameof(UseRealFeet), BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(target, prefix: before, postfix: after);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not patch FootStep for the strafe steps: " + exception.Message);
            }
        }

        // While the copy is stepping, the footstep check reads the copy's animator.
        private static void UseShadowFeet(ref Animator ___m_animator)
        {
            // Only the animator recorded as the real player's is swapped, so other characters'
            // footsteps are untouched. The ref parameter rewrites FootStep's own field for the
            // duration of the call.
            if (!Active || !HasFeet || ___m_animator == null || ___m_animator != _real)
            {
                return;
            }

            // The flag is raised before the swap so the postfix knows to undo it.
            _swapped = true;
            ___m_animator = _shadowAnimator;
        }

        private static void UseRealFeet(ref Animator ___m_animator)
        {
            if (!_swapped)
            {
                return;
            }

            _swapped = false;
            // The field is restored to the animator recorded in Build.
            if (_swapReal != null)
            {
                ___m_animator = _swapReal;
            }
        }

        // The copy's animator while it is stepping; any other animator is returned as it is.
        internal static Animator Feet(Animator real)
        {
            if (!Active || !HasFeet || real == null || real != _real)
            {
                return real;
            }

            return _shadowAnimator;
        }

        private static bool Armed(Player player)
        {
            // The feature setting must be on, the player alive and the current weapon a crossbow.
            return Plugin.Enabled.Value && Plugin.CrossbowStrafeSteps.Value && player != null && !player.IsDead() && Viewmodel.IsCrossbow(player.GetCurrentWeapon());
        }

        private static bool Wanted(Player player)
        {
            // The strafe is only wanted on the ground and outside dodge, swimming, riding, being
            // attached or emoting.
            if (!player.IsOnGround() || player.InDodge() || player.IsSwimming() || player.IsRiding() || player.IsAttached() || player.InEmote())
            {
                return false;
            }

            // Only while the character faces the camera, so that sideways input strafes.
            if (!FacesCamera(player))
            {
                return false;
            }

            // 0.09 is the squared form of a 0.3 speed threshold, which avoids a square root.
            return player.GetVelocity().sqrMagnitude > 0.09f;
        }

        // How far the walk turns sideways: 0 up to 15 degrees off forwards, 1 from 45 degrees,
        // and 1 while the walk values are still.
        private static float Sideways()
        {
            float forward = _real.GetFloat(ForwardSpeed);
            float sideway = Mathf.Abs(_real.GetFloat(SidewaySpeed));
            if (forward * forward + sideway * sideway < 0.0001f)
            {
                return 1f;
            }

            // Because of the Abs above, left and right give the same result, and walking backwards
            // gives an angle over 90, so 1. Example: forward 1, sideway 0.5 gives about 26.6°,
            // InverseLerp gives 0.386, and SmoothStep gives about 0.33.
            float angle = Mathf.Atan2(sideway, forward) * Mathf.Rad2Deg;
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(15f, 45f, angle));
        }

        // Player.AlwaysRotateCamera is looked up once by reflection; without it, the crossbow
        // strafing setting and the FPS camera decide.
        private static bool FacesCamera(Player player)
        {
            // The lookup runs once. After a failure, _noAlwaysRotate stops it running again and
            // the fallback below is used.
            if (_alwaysRotate == null && !_noAlwaysRotate)
            {
                MethodInfo info = AccessTools.Method(typeof(Player), "AlwaysRotateCamera");
                try
                {
                    // Binds the instance method as an open delegate taking the player. A signature
                    // mismatch throws and is treated as not found.
                    _alwaysRotate = info != null ? (Func<Player, bool>)Delegate.CreateDelegate(typeof(Func<Player, bool>), info) : null;
                }
                catch (Exception)
                {
                    _alwaysRotate = null;
                }

                _noAlwaysRotate = _alwaysRotate == null;
                if (_noAlwaysRotate)
                {
                    Plugin.Log.LogWarning("Player.AlwaysRotateCamera not found: strafe steps only follow crossbow strafing.");
                }
            }

            if (_alwaysRotate != null)
            {
                return _alwaysRotate(player);
            }

            return Plugin.CrossbowStrafing.Value || FpsCamera.Active;
        }

        internal static void Tick(Player player)
        {
            try
            {
                // A new player, or a controller swapped on the real animator, makes the clone
                // stale. Destroy clears it so the next armed tick rebuilds it from scratch.
                if (player != _player || (_shadowAnimator != null && _real != null && _shadowAnimator.runtimeAnimatorController != _real.runtimeAnimatorController))
                {
                    Destroy();
                    _player = player;
                }

                bool armed = !_failed && Armed(player);
                // Build is attempted only while armed and with no clone. A failed build latches
                // _failed, so it is not retried every frame.
                if (armed && _shadow == null && !Build(player))
                {
                    _failed = true;
                    Destroy();
                    return;
                }

                bool wanted = armed && _real != null && Wanted(player);
                float target = wanted ? Sideways() : 0f;
                // The weight eases toward its target over about 0.12 s with no speed cap. Losing
                // the crossbow gives a target of 0, so the legs fade back instead of snapping.
                _weight = Mathf.SmoothDamp(_weight, target, ref _weightVel, 0.12f, float.PositiveInfinity, Time.deltaTime);
                // SmoothDamp only approaches zero. Snapping small remainders lets Active go false
                // and the clone be switched off.
                if (target <= 0f && _weight < 0.01f)
                {
                    _weight = 0f;
                }

                if (_shadow == null)
                {
                    return;
                }

                // The copy stays active while the crossbow is out or the blend is still fading.
                bool on = armed || _weight > 0f;
                // SetActive is called only on a change. keepAnimatorStateOnDisable, set in Build,
                // keeps the clone's walk state across the toggle.
                if (_shadow.activeSelf != on)
                {
                    _shadow.SetActive(on);
                }

                if (!on || _real == null)
                {
                    return;
                }

                // The clone's footstep value is read before this frame's parameters are copied,
                // which stamps the time that HasFeet measures.
                if (_shadowAnimator.GetFloat(Footstep) != 0f)
                {
                    _shadowFootTime = Time.time;
                }

                // Matching the animator speed keeps the clone's stride at the same pace as the
                // real walk.
                _shadowAnimator.speed = _real.speed;

                // The walk values the copy's controller has; floats driven by curves were left out in Build.
                foreach (int hash in Ints)
                {
                    if (_intOk.Contains(hash))
                    {
                        _shadowAnimator.SetInteger(hash, _real.GetInteger(hash));
                    }
                }

                foreach (int hash in Floats)
                {
                    if (_floatOk.Contains(hash))
                    {
                        _shadowAnimator.SetFloat(hash, _real.GetFloat(hash));
                    }
                }

                foreach (int hash in Bools)
                {
                    if (_boolOk.Contains(hash))
                    {
                        _shadowAnimator.SetBool(hash, _real.GetBool(hash));
                    }
                }

                // Blocking is forced true whatever the real animator says, so the clone always
                // plays the blocking walk.
                if (_hasBlocking)
                {
                    _shadowAnimator.SetBool(Blocking, true);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Strafe steps: turned off after an error: " + exception.Message);
                _failed = true;
                Destroy();
            }
        }

        /// <summary>
        /// This runs as a postfix of GameCamera.LateUpdate, after this frame's animators have posed
        /// both skeletons, so the bones written here are the ones drawn.
        /// </summary>
        private static void LateTick()
        {
            if (!Active || _real == null || _realBones == null)
            {
                return;
            }

            try
            {
                // The weight is clamped so a SmoothDamp overshoot never extrapolates past the
                // clone's pose.
                float k = Mathf.Clamp01(_weight);
                Transform basis = _shadowAnimator.transform;
                Transform world = _real.transform;
                // Maps world rotations from the clone's frame into the real character's frame. The
                // clone sits under _root with its own position and rotation.
                Quaternion delta = world.rotation * Quaternion.Inverse(basis.rotation);

                // The pelvis follows the copy by the same amount as the legs, with the spine's rotation
                // held so the upper body keeps its pose. Not while the FPS camera is active.
                if (_realHips != null && _shadowHips != null && !FpsCamera.Active)
                {
                    // The spine's world rotation is captured before the hips move. It is written
                    // back afterwards so the child spine does not inherit the hip change.
                    Quaternion spine = _realSpine != null ? _realSpine.rotation : Quaternion.identity;

                    // The clone's hip position, taken in the clone's local space, is replayed at
                    // the same offset from the real character.
                    Vector3 mapped = world.TransformPoint(basis.InverseTransformPoint(_shadowHips.position));
                    Vector3 hips = Vector3.Lerp(_realHips.position, mapped, k);
                    _realHips.rotation = Quaternion.Slerp(_realHips.rotation, delta * _shadowHips.rotation, k);
                    _realHips.position = hips;

                    if (_realSpine != null)
                    {
                        _realSpine.rotation = spine;
                    }
                }

                for (int i = 0; i < _realBones.Length; i++)
                {
                    Transform dest = _realBones[i];
                    Transform src = _shadowBones[i];
                    if (dest == null || src == null)
                    {
                        continue;
                    }

                    Quaternion mapped = delta * src.rotation;
                    // At nearly full weight the mapped rotation is assigned directly, which skips
                    // the Slerp.
                    dest.rotation = k >= 0.999f ? mapped : Quaternion.Slerp(dest.rotation, mapped, k);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Strafe steps: turned off after an error: " + exception.Message);
                _failed = true;
                Destroy();
            }
        }

        private static bool Build(Player player)
        {
            GameObject copy = null;
            try
            {
                // The first Animator found under the player is taken as the real one, and it must
                // be humanoid for GetBoneTransform to work.
                _real = player.GetComponentInChildren<Animator>();
                if (_real == null || !_real.isHuman || _real.runtimeAnimatorController == null)
                {
                    Plugin.Log.LogInfo("Strafe steps: the character has no humanoid animator, so they are off.");
                    return false;
                }

                if (_root == null)
                {
                    _root = new GameObject("VelraVia Strafe Steps");
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }

                // The clone is created under Viewmodel.Holder and moved under _root further down.
                copy = UnityEngine.Object.Instantiate(_real.gameObject, Viewmodel.Holder, false);
                copy.name = "VelraVia Strafe Legs";
                // Stripping runs before the animator is fetched, so the clone keeps only
                // transforms and its Animator.
                Strip(copy);
                _shadowAnimator = copy.GetComponent<Animator>();
                if (_shadowAnimator == null)
                {
                    UnityEngine.Object.Destroy(copy);
                    return false;
                }

                _shadowAnimator.runtimeAnimatorController = _real.runtimeAnimatorController;
                _shadowAnimator.avatar = _real.avatar;
                _shadowAnimator.updateMode = _real.updateMode;
                // The stripped clone has no renderer, so any renderer-based culling would stop it
                // animating. AlwaysAnimate keeps it posing.
                _shadowAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // No animation events fire from the clone.
                _shadowAnimator.fireEvents = false;
                _shadowAnimator.applyRootMotion = false;
                // The clone keeps its walk state when Tick deactivates and reactivates it.
                _shadowAnimator.keepAnimatorStateOnDisable = true;
                copy.transform.SetParent(_root.transform, false);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                // The real character's world scale is copied, so the clone's hip offsets come out
                // at the same size when mapped back.
                copy.transform.localScale = _real.transform.lossyScale;
                // _shadow is assigned here, so later failed checks leave the clone for Tick's
                // Destroy. The catch block destroys it only if it never got this far.
                _shadow = copy;
                _swapReal = _real;
                // Rebind is needed after the controller and avatar are reassigned so the animator
                // binds to the clone's own bones.
                _shadowAnimator.Rebind();

                _realBones = new Transform[LegBones.Length];
                _shadowBones = new Transform[LegBones.Length];
                int found = 0;
                for (int i = 0; i < LegBones.Length; i++)
                {
                    _realBones[i] = _real.GetBoneTransform(LegBones[i]);
                    _shadowBones[i] = _shadowAnimator.GetBoneTransform(LegBones[i]);
                    if (_realBones[i] != null && _shadowBones[i] != null)
                    {
                        found++;
                    }
                }

                // At least 6 of the 8 leg pairs must resolve. For example, a rig without toe bones
                // still passes with exactly 6.
                if (found < 6)
                {
                    Plugin.Log.LogInfo("Strafe steps: the leg bones were not found, so they are off.");
                    return false;
                }

                _realHips = _real.GetBoneTransform(HumanBodyBones.Hips);
                _shadowHips = _shadowAnimator.GetBoneTransform(HumanBodyBones.Hips);
                _realSpine = _real.GetBoneTransform(HumanBodyBones.Spine);

                _floatOk = new HashSet<int>();
                _boolOk = new HashSet<int>();
                _intOk = new HashSet<int>();
                _hasBlocking = false;
                // Only parameters present on this controller with the expected type are kept.
                // Curve-driven floats are excluded so Tick never writes them.
                foreach (AnimatorControllerParameter parameter in _shadowAnimator.parameters)
                {
                    int hash = parameter.nameHash;
                    if (parameter.type == AnimatorControllerParameterType.Float && Array.IndexOf(Floats, hash) >= 0 && !_shadowAnimator.IsParameterControlledByCurve(hash))
                    {
                        _floatOk.Add(hash);
                    }
                    else if (parameter.type == AnimatorControllerParameterType.Bool && Array.IndexOf(Bools, hash) >= 0)
                    {
                        _boolOk.Add(hash);
                    }
                    else if (parameter.type == AnimatorControllerParameterType.Int && Array.IndexOf(Ints, hash) >= 0)
                    {
                        _intOk.Add(hash);
                    }
                    else if (parameter.type == AnimatorControllerParameterType.Bool && hash == Blocking)
                    {
                        _hasBlocking = true;
                    }
                }

                if (!_hasBlocking)
                {
                    Plugin.Log.LogInfo("Strafe steps: the animator has no blocking walk, so they are off.");
                    return false;
                }

                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo("Strafe steps: legs copy ready (" + found + " leg bones, hips " + (_realHips != null && _shadowHips != null) + ", " + (_floatOk.Count + _boolOk.Count + _intOk.Count) + " walk values).");
                }

                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Strafe steps: could not copy the skeleton: " + exception.Message);
                if (copy != null && copy != _shadow)
                {
                    UnityEngine.Object.Destroy(copy);
                }

                return false;
            }
        }

        // Removes every component but the transforms and the animator from the copy: behaviours,
        // joints and cloth first, then particle systems, then the rest.
        private static void Strip(GameObject copy)
        {
            Component[] all = copy.GetComponentsInChildren<Component>(true);
            // Pass 0 removes MonoBehaviours, joints and cloth, and pass 1 removes particle
            // systems. Passes 2 and 3 remove everything else, and the second catch-all pass
            // retries anything the first left.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (Component component in all)
                {
                    // Destroyed components compare equal to null in Unity, so later passes skip
                    // what is already gone.
                    if (component == null || component is Transform || component is Animator)
                    {
                        continue;
                    }

                    bool ownBehaviour = component is MonoBehaviour || component is Joint || component.GetType().Name == "Cloth";
                    if (pass == 0 && !ownBehaviour)
                    {
                        continue;
                    }

                    if (pass == 1 && !(component is ParticleSystem))
                    {
                        continue;
                    }

                    try
                    {
                        // A failed removal is ignored so the other components are still processed.
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Clears the clone and every reference to it. _root, _player, _failed and the cached
        /// delegate are kept.
        /// </summary>
        private static void Destroy()
        {
            if (_shadow != null)
            {
                UnityEngine.Object.Destroy(_shadow);
            }

            _shadow = null;
            _shadowAnimator = null;
            _real = null;
            _swapReal = null;
            _realBones = null;
            _shadowBones = null;
            _realHips = null;
            _shadowHips = null;
            _realSpine = null;
            _weight = 0f;
            _weightVel = 0f;
        }

        /// <summary>
        /// Removes the persistent root as well, which Destroy alone never touches.
        /// </summary>
        internal static void Shutdown()
        {
            Destroy();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }

            _root = null;
        }
    }
}
