/*
 * Checks the game camera after key taps, wheel steps and setting changes, mostly through FromEye
 * (the camera's offset from the eye in the eye's frame), GetDistance, the field of view and the
 * last message shown to the player. Frames(90) lets the plugin's easing settle before a Near
 * check. AtTheGamesPlace checks right after a zoom step, with no frame in between, that the camera
 * is exactly where the game puts it. Mount builds a character with a saddle for the riding tests,
 * and Cycle holds Shift while tapping 0.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace VelraVia.Tests
{
    public class CameraTests : GameTest
    {
        /// <summary>
        /// The game camera's zoom distance, which the wheel changes.
        /// </summary>
        private static float Distance => GameScene.Camera.GetDistance();

        /// <summary>
        /// Compares the eye-relative offset with a default tolerance of 2 cm.
        /// </summary>
        private static void Near(Vector3 want, float tolerance = 0.02f) => Near(want, FromEye, tolerance);

        /// <summary>Where the game's own camera is, right after a zoom step: the plugin would still be easing towards it.</summary>
        private static void AtTheGamesPlace()
        {
            // No frame runs between the wheel step and the check. The 0.001 tolerance would catch
            // any easing or offset of the plugin's own, so the camera must be straight behind the
            // eye at the new distance.
            Wheel(1f);
            Near(new Vector3(0f, 0f, -Distance), 0.001f);
        }

        /// <summary>A mount with a saddle one metre up, as a tamed animal carries it.</summary>
        private static Sadle Mount()
        {
            // The saddle is a child placed one metre up, and m_character points back at the mount,
            // so tests can move the mount through the saddle.
            var mount = new GameObject("Lox").AddComponent<Character>();
            var saddle = new GameObject("saddle").AddComponent<Sadle>();
            saddle.transform.SetParent(mount.transform, false);
            saddle.transform.localPosition = Vector3.up;
            saddle.m_character = mount;
            return saddle;
        }

        private static void Cycle()
        {
            // Holding Shift turns the 0 key into a mode cycle. Shift is released afterwards so
            // that later taps of 0 toggle again.
            Input.Press(KeyCode.LeftShift);
            Tap(KeyCode.Alpha0);
            Input.Release(KeyCode.LeftShift);
        }

        [Fact]
        public void ModesPlaceTheCameraOnTheShoulderPartWayOrCentered()
        {
            Start();
            Frames(90);
            // In the default Dynamic mode at the starting distance, the shoulder offset is only
            // part of the 0.45.
            Assert.InRange(FromEye.x, 0.1f, 0.44f);
            Wheel(1f);
            Frames(90);
            // One wheel step in gives 3 m, where Dynamic mode uses the full shoulder offset. Two
            // steps out to DynamicFar (5 m) centre the camera.
            Near(new Vector3(0.45f, 0.1f, -3f));
            Plugin.DynamicFar.Value = 5f;
            Wheel(-2f);
            Frames(90);
            Near(new Vector3(0f, 0f, -5f));

            Plugin.Mode.Value = CameraMode.Shoulder;
            Frames(90);
            // Shoulder mode keeps the full offset even at 5 m, build mode centres it, and Centered
            // mode always centres it.
            Near(new Vector3(0.45f, 0.1f, -5f));
            Player.m_placeMode = true;
            Frames(90);
            Near(new Vector3(0f, 0f, -5f));
            Player.m_placeMode = false;
            Plugin.Mode.Value = CameraMode.Centered;
            Frames(90);
            Near(new Vector3(0f, 0f, -5f));
        }

        [Fact]
        public void KeysSwitchTheShoulderAndToggleTheGamesCamera()
        {
            Start();
            Plugin.Mode.Value = CameraMode.Shoulder;
            Tap(KeyCode.Alpha9);
            Frames(90);
            // The 9 key moves the camera to the left shoulder. The test checks the last message
            // shown.
            Near(new Vector3(-0.45f, 0.1f, -4f));
            Assert.Equal("Omuz: sol", Player.m_messages[^1]);

            Tap(KeyCode.Alpha0);
            Frames(90);
            // Toggling off with 0 hands the camera back to the game. AtTheGamesPlace zooms in one
            // step, which is why turning it on again gives z of -3.
            AtTheGamesPlace();
            Assert.Equal("TPS kamera: kapalı (oyunun kamerası)", Player.m_messages[^1]);
            Tap(KeyCode.Alpha0);
            Frames(90);
            Near(new Vector3(-0.45f, 0.1f, -3f));
            // Disabling the plugin also leaves placement to the game.
            Plugin.Enabled.Value = false;
            AtTheGamesPlace();
        }

        [Fact]
        public void CycleStepsThroughTheModesInOrderAndDoesNotAlsoToggle()
        {
            Start();
            // Starting from Dynamic, each cycle moves on one mode, wrapping back to Dynamic. The
            // mode-off flag stays clear, so a Shift+0 never also counts as a toggle.
            foreach (CameraMode mode in new[] { CameraMode.Shoulder, CameraMode.Centered, CameraMode.Vanilla, CameraMode.Dynamic })
            {
                Cycle();
                Assert.Equal(mode, Plugin.Mode.Value);
                Assert.False(Plugin.UserOff);
                Assert.Equal("TPS kamera: " + Plugin.ModeName(mode), Player.m_messages[^1]);
            }
            Tap(KeyCode.Alpha0);
            // A cycle after toggling off clears the off flag and moves on to the next mode.
            Cycle();
            Assert.False(Plugin.UserOff);
            Assert.Equal(CameraMode.Shoulder, Plugin.Mode.Value);
        }

        [Fact]
        public void NoKeyActsWhileAWindowTakesTheKeyboard()
        {
            Start();
            // Six ways of taking the keyboard are opened one at a time. While each is open, 9, 0
            // and Shift+0 are all tapped.
            Action<bool>[] windows =
            {
                on => Chat.instance.m_focused = on, on => Console.s_visible = on, on => TextInput.s_visible = on,
                on => Menu.s_visible = on, on => Minimap.s_textInput = on, on => InventoryGui.s_visible = on,
            };
            foreach (Action<bool> open in windows)
            {
                open(true);
                Tap(KeyCode.Alpha9);
                Tap(KeyCode.Alpha0);
                Cycle();
                open(false);
            }
            // No message was shown and the defaults (right shoulder, Dynamic, on) are unchanged,
            // so none of the taps did anything.
            Assert.Empty(Player.m_messages);
            Assert.Equal(ShoulderSide.Right, Plugin.Shoulder.Value);
            Assert.Equal(CameraMode.Dynamic, Plugin.Mode.Value);
            Assert.False(Plugin.UserOff);
        }

        [Fact]
        public void AWallBesideTheShoulderSwapsSidesAfterAMomentAndBackOnceItIsGone()
        {
            Start();
            Plugin.Mode.Value = CameraMode.Shoulder;
            Plugin.BlendTime.Value = 0.02f;
            Frames(30);
            // A wall centred at x 0.85 and one unit wide stands right beside the right shoulder.
            GameObject wall = Box(new Vector3(0.85f, 1.5f, 0f), new Vector3(1f, 3f, 1f));
            Frames(13);
            float stopped = FromEye.x;
            // Thirteen frames later the camera has stopped short of the wall without swapping yet.
            // Six frames after that it sits on the left shoulder.
            Assert.InRange(stopped, 0.05f, 0.2f);
            Frames(6);
            Near(new Vector3(-0.45f, 0.1f, -4f));

            UnityEngine.Object.Destroy(wall);
            // After the wall is gone the camera stays on the left for 33 frames, then returns to
            // the right within 8 more.
            Frames(33);
            Near(new Vector3(-0.45f, 0.1f, -4f));
            Frames(8);
            Near(new Vector3(0.45f, 0.1f, -4f));

            Plugin.AutoSwap.Value = false;
            Box(new Vector3(0.85f, 1.5f, 0f), new Vector3(1f, 3f, 1f));
            Frames(60);
            // With auto swap off, the camera holds the same stopped x to three decimals for 60
            // frames.
            Assert.Equal(stopped, FromEye.x, 3);
        }

        [Fact]
        public void AWallBehindPullsTheCameraInAtOnceAndItEasesBackOut()
        {
            Start();
            Plugin.Mode.Value = CameraMode.Centered;
            Frames(90);
            // The near clip plane is 0.5 while nothing is close.
            Assert.Equal(0.5f, Camera.nearClipPlane);
            GameObject wall = Box(new Vector3(0f, 1.5f, -3f), new Vector3(3f, 3f, 1f));
            Frames(1);
            // The wall's near face is at z -2.5, and one frame later the camera is already at
            // -2.37, so the pull-in is instant.
            Near(new Vector3(0f, 0f, -2.37f));
            UnityEngine.Object.Destroy(wall);
            Frames(1);
            // Once the wall is gone the camera moves out only gradually: still near -2.4 after one
            // frame, part way after ten, and back at 4 m after 70.
            Assert.InRange(FromEye.z, -2.5f, -2.37f);
            Frames(9);
            Assert.InRange(FromEye.z, -3.7f, -2.6f);
            Frames(60);
            Near(new Vector3(0f, 0f, -4f));

            Box(new Vector3(0f, 1.3f, -4f), new Vector3(3f, 0.2f, 3f));
            Frames(1);
            Near(new Vector3(0f, 0f, -4f));
            // A thin slab 0.2 thick does not pull the camera in, but it drops the near clip plane
            // to 0.1.
            Assert.Equal(0.1f, Camera.nearClipPlane);
        }

        [Fact]
        public void TheCameraStaysAboveTheWater()
        {
            Start();
            Plugin.Mode.Value = CameraMode.Centered;
            // A negative pitch is a look up, which puts a centred camera low behind the player.
            Player.m_lookPitch = -30f;
            Floating.s_waterLevel = 1f;
            Frames(90);
            // The water is at y 1 and the camera is held at y 1.3.
            Assert.Equal(1.3f, GameScene.Camera.transform.position.y, 3);
        }

        [Fact]
        public void ABowOrCrossbowTakesItsOwnModeAndZoomAndPuttingItAwayBringsThemBack()
        {
            Start();
            Plugin.Mode.Value = CameraMode.Centered;
            GameScene.Equip(GameScene.Crossbow);
            Frames(90);
            // The crossbow brings its own 3.2 m zoom and a right-shoulder offset even in Centered
            // mode. Putting it away restores 4 m and the centred view.
            Assert.Equal(3.2f, Distance);
            Near(new Vector3(0.45f, 0.1f, -3.2f));
            GameScene.Equip(null);
            Frames(90);
            Assert.Equal(4f, Distance);
            Near(new Vector3(0f, 0f, -4f));
        }

        [Fact]
        public void ThirdPersonFieldOfViewWidensWhileRunning()
        {
            Start();
            Plugin.TpsFov.Value = 80f;
            Frames(2);
            Assert.Equal(80f, Camera.fieldOfView);
            Input.Press(KeyCode.W);
            Input.Press(KeyCode.LeftShift);
            Frames(5);
            // The field of view eases between 80 and 84 while running and settles at 84, four more
            // than the setting. After Shift is released it eases back to 80.
            Assert.InRange(Camera.fieldOfView, 80.1f, 83.9f);
            Frames(90);
            Assert.Equal(84f, Camera.fieldOfView, 1);
            Input.Release(KeyCode.LeftShift);
            Frames(90);
            Assert.Equal(80f, Camera.fieldOfView, 1);
        }

        [Fact]
        public void TheMountCameraSitsCenteredAboveTheRiderCalmsTheBounceAndEasesBackWithSpeed()
        {
            Start();
            // A follow time of 0, so the bounce check below is not softened by a follow delay.
            Plugin.MountFollowTime.Value = 0f;
            Sadle saddle = Mount();
            Player.m_doodadController = saddle;
            Frames(90);
            Assert.Equal(5.5f, Distance);
            // The mount camera is centred at 5.5 m and 0.35 above the eye.
            Near(new Vector3(0f, 0.35f, -5.5f));

            float eyeLow = 9f, eyeHigh = -9f, low = 9f, high = -9f;
            for (int i = 0; i < 150; i++)
            {
                // The saddle bobs 0.1 either way along a sine, so the eye moves 0.2 in all.
                saddle.transform.localPosition = new Vector3(0f, 1f + 0.1f * Mathf.Sin(i * 0.25f), 0f);
                Frames(1);
                eyeLow = Mathf.Min(eyeLow, Player.m_eye.position.y);
                eyeHigh = Mathf.Max(eyeHigh, Player.m_eye.position.y);
                // The first 50 frames are skipped while the camera settles. After that its height
                // varies by under 0.05 while the eye moves 0.2.
                if (i < 50) continue;
                low = Mathf.Min(low, GameScene.Camera.transform.position.y);
                high = Mathf.Max(high, GameScene.Camera.transform.position.y);
            }
            Assert.Equal(0.2f, eyeHigh - eyeLow, 2);
            Assert.InRange(high - low, 0f, 0.05f);

            Transform mount = saddle.m_character.transform;
            for (int i = 0; i < 300; i++)
            {
                // The mount moves one sixtieth of its run speed each frame, which is run speed at
                // 60 frames a second.
                mount.position += Vector3.forward * (saddle.m_character.m_runSpeed / 60f);
                Frames(1);
            }
            // At run speed the camera has eased back to 7 m and the field of view has widened to
            // 70.
            Assert.Equal(-7f, FromEye.z, 1);
            Assert.Equal(70f, Camera.fieldOfView, 0);

            Player.m_doodadController = null;
            Frames(30);
            Assert.Equal(4f, Distance);
        }

        [Fact]
        public void FirstPersonKeyIsIgnoredWhileRidingAndMountCameraOffLeavesRidingToTheGame()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Player.m_doodadController = Mount();
            Frames(30);
            Tap(KeyCode.V);
            // While riding, the V key neither asks for first person nor shows a message.
            Assert.False(FpsCamera.Wanted);
            Assert.Empty(Player.m_messages);

            Plugin.MountCamera.Value = false;
            Frames(30);
            // With the mount camera off, riding is left to the game's placement.
            AtTheGamesPlace();
        }

        [Fact]
        public void TheWheelZoomsToMaxDistanceAtZoomSpeedAndShipsHaveTheirOwnZoom()
        {
            Start();
            Wheel(-5f);
            // Five steps out stop at the default limit of 6 m.
            Assert.Equal(6f, Distance);
            Plugin.MaxDistance.Value = 12f;
            Plugin.ZoomSpeed.Value = 2f;
            Wheel(-1f);
            // With ZoomSpeed at 2, each wheel step moves 2 m: 6 to 8, then 10 after the wait, then
            // held at the new limit of 12.
            Assert.Equal(8f, Distance);
            Frames(60);
            Wheel(-1f);
            Assert.Equal(10f, Distance);
            Wheel(-9f);
            Assert.Equal(12f, Distance);

            var ship = new GameObject("Karve").AddComponent<Ship>();
            Plugin.ShipMaxDistance.Value = 20f;
            Player.m_controlledShip = ship;
            Frames(1);
            // Steering a ship switches to the ship's own 10 m zoom, limited by the ship limit of
            // 20. Leaving gives back the 12 m land distance.
            Assert.Equal(10f, Distance);
            Wheel(-9f);
            Assert.Equal(20f, Distance);
            Player.m_controlledShip = null;
            Frames(1);
            Assert.Equal(12f, Distance);

            // Standing on a ship without steering also uses the ship limit.
            Player.m_standingOnShip = ship;
            Frames(1);
            Wheel(-9f);
            Assert.Equal(20f, Distance);
            Player.m_standingOnShip = null;
            Frames(1);
            Assert.Equal(12f, Distance);
        }

        [Fact]
        public void ZoomLimitsAndSpeedFollowTheGamesOwnValues()
        {
            Start();
            GameCamera camera = GameScene.Camera;
            Plugin.MaxDistance.Value = 12f;
            Plugin.ZoomSpeed.Value = 2f;
            Plugin.ShipMaxDistance.Value = 20f;
            Frames(3);
            // After a few frames the game's sensitivity is 20 (ZoomSpeed 2 × 10) and the game's
            // boat limit is the ship setting.
            Assert.Equal(20f, camera.m_zoomSens);
            Assert.Equal(20f, camera.m_maxDistanceBoat);
            camera.m_zoomSens = 5f;
            Frames(3);
            // When the game's own sensitivity is changed to 5, it becomes 10 (2 × 5), so the
            // plugin scales whatever value the game has set.
            Assert.Equal(10f, camera.m_zoomSens);
            Plugin.Enabled.Value = false;
            Frames(1);
            // Disabling the plugin gives back the game's 5 and a 6 m limit on land and on boats.
            Assert.Equal(5f, camera.m_zoomSens);
            Assert.Equal(6f, camera.m_maxDistance);
            Assert.Equal(6f, camera.m_maxDistanceBoat);
        }

        [Fact]
        public void ADistanceZoomedWithABowOnAMountOrOnAShipIsUsedNextTimeUntilItsSettingChanges()
        {
            Start();
            Sadle saddle = Mount();
            var ship = new GameObject("Karve").AddComponent<Ship>();
            // Past the land limit (6 m), so the ship's distance must be kept from before the game's clamp on leaving.
            Plugin.ShipMaxDistance.Value = 15f;
            // Each entry gives a way to enter or leave, the zoom setting for that place, and the
            // distance the place starts at.
            var places = new (Action<bool> Enter, ConfigEntry<float> Setting, float First)[]
            {
                (on => GameScene.Equip(on ? GameScene.Bow : null), Plugin.RangedZoom, 3.2f),
                (on => Player.m_doodadController = on ? saddle : null, Plugin.MountZoom, 5.5f),
                (on => Player.m_controlledShip = on ? ship : null, Plugin.ShipZoom, 10f),
            };
            foreach ((Action<bool> enter, ConfigEntry<float> setting, float first) in places)
            {
                enter(true);
                Frames(2);
                // On entry the place starts at its own distance. One step in and out again, and
                // the land distance is back at 4.
                Assert.Equal(first, Distance);
                Wheel(1f);
                enter(false);
                Frames(2);
                Assert.Equal(4f, Distance);
                enter(true);
                Frames(2);
                // Coming back restores the distance zoomed to last time, one metre in.
                Assert.Equal(first - 1f, Distance);
                enter(false);
                Frames(2);
                setting.Value = 2f;
                enter(true);
                Frames(2);
                // Changing the setting overrides the remembered distance the next time the place
                // is entered.
                Assert.Equal(2f, Distance);
                enter(false);
                Frames(2);
            }
        }
    }
}
