/*
 * Moves the local player's spine bone 0.9 m along the sun's direction just before rendering, then
 * puts it back after that camera has rendered. Moving along the light's direction shifts the body
 * away from the view while leaving the shadow it projects onto surfaces beyond roughly in place.
 * Restore runs at the start of each Shift, after the matching camera renders, and on Shutdown, so
 * shifts never stack.
 */
using UnityEngine;

namespace VelraVia
{
    internal static class OwnShadow
    {
        /// <summary>
        /// Meters moved along the sun's forward direction.
        /// </summary>
        private const float Distance = 0.9f;

        private static Transform _spine;
        private static Player _player;
        private static Camera _camera;
        private static Vector3 _saved;
        private static bool _shifted;
        private static bool _hooked;

        /// <summary>
        /// Needs both shadow settings on and an active sun that casts shadows; the spine bone is
        /// found only on a humanoid animator.
        /// </summary>
        internal static void Shift(Player player, Camera camera)
        {
            Restore();

            if (!Plugin.VmReceiveShadows.Value || !Plugin.FpOwnShadow.Value || player == null || camera == null)
                return;

            try
            {
                EnvMan environment = EnvMan.instance;
                Light sun = environment != null ? environment.m_dirLight : null;
                if (sun == null || !sun.isActiveAndEnabled || sun.shadows == LightShadows.None)
                    return;

                if (player != _player || _spine == null)
                {
                    _player = player;
                    _spine = null;
                    Animator animator = player.GetComponentInChildren<Animator>();
                    if (animator != null && animator.isHuman)
                        _spine = animator.GetBoneTransform(HumanBodyBones.Spine);
                }
                if (_spine == null) return;

                // Subscribes once; Shutdown removes the handler.
                if (!_hooked)
                {
                    Camera.onPostRender += AfterRender;
                    _hooked = true;
                }

                _camera = camera;
                // Local position is saved before the world-space move so Restore puts the bone
                // back exactly.
                _saved = _spine.localPosition;
                _spine.position += sun.transform.forward * Distance;
                _shifted = true;
            }
            catch (System.Exception ex)
            {
                // Restores immediately if anything failed after the bone was moved.
                Restore();
                Plugin.Log.LogWarning("Own shadow move failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; it only moves the bone when a shift is pending.
        /// </summary>
        internal static void Restore()
        {
            if (_shifted && _spine != null)
                _spine.localPosition = _saved;
            _shifted = false;
        }

        /// <summary>
        /// Only the camera the shift was made for triggers the restore; other cameras rendering
        /// first leave the bone moved.
        /// </summary>
        private static void AfterRender(Camera camera)
        {
            if (_shifted && camera == _camera) Restore();
        }

        internal static void Shutdown()
        {
            Restore();
            if (_hooked)
            {
                Camera.onPostRender -= AfterRender;
                _hooked = false;
            }
        }
    }
}
