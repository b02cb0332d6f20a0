using UnityEngine;

namespace VelraVia
{
    // Adjusts the game camera's maximum distances and zoom speed around each
    // camera update, and switches the zoom distance when boarding or leaving
    // a ship.
    internal static class Zoom
    {
        /// <summary>
        /// -1 means not yet recorded; BaseOf treats any negative last value as unset.
        /// </summary>
        private static float _baseMax = -1f;
        private static float _baseBoat = -1f;
        private static float _baseSens = -1f;
        private static bool _shipKnown;
        private static bool _wasOnShip;
        private static float _lastMax = -1f;
        private static float _lastBoat = -1f;
        private static float _lastSens = -1f;

        // Clears the remembered on-ship zoom distance.
        internal static void ForgetShipZoom()
        {
            _shipDistance = -1f;
        }

        // "On ship" is controlling a ship, or, with ShipZoomOnDeck, standing
        // on one.
        internal static bool OnShip(Player player)
        {
            if (player == null) return false;
            if (player.GetControlledShip() != null) return true;
            return Plugin.ShipZoomOnDeck.Value
                   && player.GetStandingOnShip() != null;
        }

        private static float BaseOf(float field, ref float last, ref float baseValue)
        {
            // Track the game field rather than a private cache. Record a new
            // baseline when another component changes the value, or the first
            // time this field is seen.
            if (last < 0f || Mathf.Abs(field - last) > 0.0001f) baseValue = field;
            return baseValue;
        }

        internal static void BeforeCameraUpdate(GameCamera camera, float distance)
        {
            if (camera == null) return;
            _distBefore = distance;
            bool enabled = Plugin.Enabled.Value;

            // A positive ShipMaxDistance replaces the game's boat distance.
            float boat = BaseOf(camera.m_maxDistanceBoat, ref _lastBoat, ref _baseBoat);
            // The boat distance is resolved before the land distance because the land maximum
            // below may be widened to it.
            float shipMax = enabled && Plugin.ShipMaxDistance.Value > 0f
                ? Plugin.ShipMaxDistance.Value
                : boat;
            camera.m_maxDistanceBoat = shipMax;
            // Remember the written value so next frame's read matches it and the override is not
            // taken as a new game baseline. For example, base 20 with override 40 keeps base 20.
            _lastBoat = shipMax;

            // A positive MaxDistance replaces the game's land distance.
            float baseMax = BaseOf(camera.m_maxDistance, ref _lastMax, ref _baseMax);

            float maxDist = enabled && Plugin.MaxDistance.Value > 0f
                ? Plugin.MaxDistance.Value
                : baseMax;

            // While standing on a ship without steering it, the land maximum
            // is widened to at least the ship maximum.
            if (enabled && Plugin.ShipZoomOnDeck.Value)
            {
                Player player = Player.m_localPlayer;
                if (player != null && player.GetControlledShip() == null
                    && player.GetStandingOnShip() != null)
                {
                    maxDist = Mathf.Max(maxDist, shipMax);
                }
            }
            camera.m_maxDistance = maxDist;
            _lastMax = maxDist;

            // Zoom speed is scaled from its baseline.
            float baseSens = BaseOf(camera.m_zoomSens, ref _lastSens, ref _baseSens);

            // Base 10 with ZoomSpeed 1.5 writes 15. Next frame 15 equals _lastSens, so the base
            // stays 10 instead of compounding to 22.5.
            float sens = baseSens * (enabled ? Plugin.ZoomSpeed.Value : 1f);
            camera.m_zoomSens = sens;
            _lastSens = sens;
        }

        internal static void AfterCameraUpdate(GameCamera camera, ref float distance, float min)
        {
            Player player = Player.m_localPlayer;
            if (camera == null || player == null) return;

            // Ship-only wheel zoom: inactive without a target, restored on exit.
            bool onShip = Plugin.Enabled.Value && OnShip(player);
            float target = Plugin.ShipZoom.Value;
            // Only steering uses the boat maximum; standing on deck uses the land maximum, which
            // BeforeCameraUpdate may have widened.
            float maxDist = player.GetControlledShip() != null
                ? camera.m_maxDistanceBoat
                : camera.m_maxDistance;

            // The first call only records the state. Starting on a ship is treated as boarding,
            // and there is no exit to restore.
            if (!_shipKnown)
            {
                _shipKnown = true;
                _wasOnShip = onShip;
                if (onShip && target > 0f)
                {
                    _beforeShipDistance = distance;
                    // Max(min, maxDist) keeps the clamp range ordered when the maximum is below
                    // the minimum.
                    distance = Mathf.Clamp(target, min, Mathf.Max(min, maxDist));
                }
                return;
            }

            if (onShip == _wasOnShip) return;
            _wasOnShip = onShip;
            // A boarding forgets the land distance of an earlier trip, so none is restored after
            // boarding while ShipZoom was off.
            if (onShip) _beforeShipDistance = -1f;
            // The state is updated before this check, so enabling ShipZoom later does not fire a
            // stale transition.
            if (target <= 0f) return;

            // Leaving a ship remembers the wheel position, so reboarding
            // restores it; the first boarding starts at the configured value.
            if (onShip)
            {
                _beforeShipDistance = distance;
                distance = Mathf.Clamp(_shipDistance > 0f ? _shipDistance : target, min,
                    Mathf.Max(min, maxDist));
            }
            else
            {
                // The game has already clamped the distance to the land limit on this frame.
                _shipDistance = _distBefore;
                // Nothing is restored if no land distance was recorded, such as after boarding
                // while ShipZoom was off.
                if (_beforeShipDistance > 0f)
                    distance = Mathf.Clamp(_beforeShipDistance, min,
                        Mathf.Max(min, maxDist));
            }
        }

        private static float _beforeShipDistance = -1f;
        private static float _shipDistance = -1f;
        private static float _distBefore;
    }
}
