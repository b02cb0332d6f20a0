/*
 * These tests drive the first-person camera through the game scene. Each one starts the plugin,
 * equips an item, taps V or turns the wheel, and advances frames. It then checks the camera's
 * offset from the eye, the clip plane, the field of view, the body's shadow mode, depth of field
 * and the player's messages. Settings are changed through Plugin's config entries between frames,
 * so every check comes after at least one Frames call that lets the camera update read them.
 * InFirst and FromEye let tests tell first person from third person by distance alone.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Xunit;

namespace VelraVia.Tests
{
    public class FirstPersonTests : GameTest
    {
        /// <summary>
        /// First person is judged only by the length of FromEye: anything under 0.3 counts. So the
        /// 0.2 forward offset in the first test still passes, while a third-person camera more than
        /// 0.3 behind does not.
        /// </summary>
        private static bool InFirst => FromEye.magnitude < 0.3f;
        /// <summary>
        /// This is the player's live message list, so Messages[^1] is the latest one and the count
        /// grows over a test.
        /// </summary>
        private static List<string> Messages => Player.m_messages;
        private static Renderer Body => Player.GetVisEquipment().m_bodyModel;
        private static Renderer InHand => Player.GetVisEquipment().m_rightHand.GetComponentInChildren<MeshRenderer>();
        /// <summary>
        /// Reads the enabled flag of the depth-of-field model in the camera's post-processing
        /// profile, which the tests expect off in first person and on again in third.
        /// </summary>
        private static bool DepthOfField => GameScene.Camera.GetComponent<PostProcessingBehaviour>().profile.depthOfField.enabled;

        /// <summary>
        /// Shared setup: the crossbow is equipped before the key is tapped, because the key is
        /// refused with a bow. Five frames let the switch settle before a test goes on.
        /// </summary>
        private void FirstPerson()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Tap(KeyCode.V);
            Frames(5);
        }

        [Fact]
        public void FirstPersonKeyPutsTheCameraAtTheEyeWithTheBodyHiddenAndBack()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            // Values away from the defaults, so the checks below can tell they were applied: the
            // offset of 0.1 up and 0.2 ahead must show exactly in FromEye.
            Plugin.FpEyeHeight.Value = 0.1f;
            Plugin.FpEyeForward.Value = 0.2f;
            Plugin.FpNearClip.Value = 0.02f;
            Plugin.FpFov.Value = 80f;
            Tap(KeyCode.V);
            // Thirty frames let the camera finish reaching the eye before the exact offset, clip
            // plane and field of view are compared.
            Frames(30);
            Assert.Equal("Birinci şahıs", Messages[^1]);
            Near(new Vector3(0f, 0.1f, 0.2f), FromEye);
            Assert.Equal(0.02f, Camera.nearClipPlane);
            Assert.Equal(80f, Camera.fieldOfView, 3);
            // ShadowsOnly leaves the body's shadow in the scene while its mesh is no longer drawn
            // to the camera.
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Body.shadowCastingMode);
            Assert.False(DepthOfField);

            Tap(KeyCode.V);
            Frames(5);
            Assert.Equal("Üçüncü şahıs", Messages[^1]);
            // Back in third person the camera is behind the eye, so the z offset is negative by
            // more than the 0.3 first-person radius.
            Assert.True(FromEye.z < -0.3f);
            Assert.Equal(ShadowCastingMode.On, Body.shadowCastingMode);
            Assert.True(DepthOfField);
        }

        [Fact]
        public void KeyIsRefusedWithABowAndIgnoredWhileRiding()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Tap(KeyCode.V);
            Frames(5);
            // The refusal is the only message, which also shows that no first-person message was
            // posted before it.
            Assert.Equal(new[] { "Birinci şahıs yalnızca arbaletle" }, Messages);
            Assert.False(InFirst);

            GameScene.Equip(GameScene.Crossbow);
            // The controller is set only around the tap and cleared before the following frames.
            // Assert.Single then shows the tap added no message, and the camera stayed out of
            // first person.
            Player.m_doodadController = new GameObject("Saddle").AddComponent<Sadle>();
            Tap(KeyCode.V);
            Player.m_doodadController = null;
            Frames(5);
            Assert.Single(Messages);
            Assert.False(InFirst);
        }

        [Fact]
        public void StartsInFirstPersonAndLeavesItWhileTheCrossbowIsAway()
        {
            // Written before Start so that the plugin reads this key when it loads and begins in
            // first person once the crossbow is out.
            File.WriteAllText(ConfigFile, "[01 - General]\nStart in first person = true\n");
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Frames(5);
            Assert.True(InFirst);
            // Switching to a sword leaves first person, and equipping the crossbow again returns
            // to it with no key press.
            GameScene.Equip(GameScene.Sword);
            Frames(5);
            Assert.False(InFirst);
            GameScene.Equip(GameScene.Crossbow);
            Frames(5);
            Assert.True(InFirst);
        }

        [Fact]
        public void EmotingAndBuildingHandOverToThirdPersonUntilTheyEnd()
        {
            FirstPerson();
            Player.m_inEmote = true;
            Frames(5);
            Assert.False(InFirst);
            Player.m_inEmote = false;
            Frames(5);
            Assert.True(InFirst);

            Player.m_placeMode = true;
            Frames(5);
            Assert.True(InFirst); // 'Third person while building' is off by default
            // Once the setting is on, the same place mode hands over to third person, and leaving
            // place mode brings the eye back.
            Plugin.FpBuildThird.Value = true;
            Frames(5);
            Assert.False(InFirst);
            Player.m_placeMode = false;
            Frames(5);
            Assert.True(InFirst);
        }

        [Fact]
        public void ABoxInFrontPushesTheEyeBackAndWaterKeepsItAbove()
        {
            FirstPerson();
            Plugin.FpEyeForward.Value = 0.3f;
            Frames(30);
            // The camera's z with nothing in the way, the reference for the push-back check.
            float free = Camera.transform.position.z;
            Box(new Vector3(0f, 1.75f, free + 0.55f), new Vector3(2f, 2f, 1f)); // its face 5 cm before the camera
            Frames(2);
            // Two frames are enough for the camera to be pushed back by more than the 5 cm gap in
            // front of it.
            Assert.True(Camera.transform.position.z < free - 0.05f);

            // An eye 0.3 below its usual height with the water at 1.3 would otherwise take the
            // camera down toward the water.
            Plugin.FpEyeHeight.Value = -0.3f;
            Floating.s_waterLevel = 1.3f;
            Frames(30);
            // The camera is expected at 1.6, above the 1.3 water level, rather than following the
            // eye down.
            Assert.Equal(1.6f, Camera.transform.position.y, 3);
        }

        [Fact]
        public void TheEyeFollowsAHeadDropOverTheHeadSmoothing()
        {
            FirstPerson();
            Frames(30);
            // The head bone itself is moved, so the eye follows it only through the head
            // smoothing.
            Transform head = Player.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Head);
            head.localPosition += Vector3.down * 0.3f;
            Frames(1);
            // One frame after a 0.3 drop, the camera is still more than 0.25 above the new eye,
            // which shows the smoothing holding it back.
            Assert.True(FromEye.y > 0.25f, FromEye.ToString());
            Frames(30);
            // After 30 more frames the offset has closed to within 2 cm.
            Assert.InRange(FromEye.y, 0f, 0.02f);

            // With smoothing at zero, the eye follows the head in the same frame, so one frame
            // leaves no offset.
            Plugin.FpHeadSmoothing.Value = 0f;
            head.localPosition += Vector3.up * 0.3f;
            Frames(1);
            Assert.Equal(0f, FromEye.y, 3);
        }

        /// <summary>
        /// Records the range of FromEye.y over 60 single frames. low starts at 1 and high at -1, so
        /// the first sample replaces both. With W held, the result is the vertical bob.
        /// </summary>
        private static float BobSpread()
        {
            float low = 1f, high = -1f;
            for (int i = 0; i < 60; i++)
            {
                Frames(1);
                low = Mathf.Min(low, FromEye.y);
                high = Mathf.Max(high, FromEye.y);
            }
            return high - low;
        }

        [Fact]
        public void CameraBobMovesTheEyeWhileWalkingOnlyWhenSet()
        {
            FirstPerson();
            Input.Press(KeyCode.W);
            // With the default bob, walking must not move the eye by even half a millimetre; a bob
            // of 1 must move it more than a centimetre.
            Assert.True(BobSpread() < 0.0005f);
            Plugin.FpCameraBob.Value = 1f;
            Assert.True(BobSpread() > 0.01f);
        }

        private static float LowestAfterFall()
        {
            Player.transform.position = new Vector3(0f, 2.5f, 0f); // lands at 10 m/s
            // lowest starts at 0, so a landing that never dips below the eye returns exactly 0, as
            // the check with the dip turned off expects.
            float lowest = 0f;
            for (int i = 0; i < 90; i++)
            {
                Frames(1);
                lowest = Mathf.Min(lowest, FromEye.y);
            }
            return lowest;
        }

        [Fact]
        public void LandingFromAFallDipsTheViewAndItSpringsBack()
        {
            FirstPerson();
            float lowest = LowestAfterFall();
            // The dip goes more than 5 mm below the eye, and by the end of the 90 frames it has
            // sprung back to zero.
            Assert.True(lowest < -0.005f);
            Assert.Equal(0f, FromEye.y, 3);
            Plugin.FpLandingDip.Value = 0f;
            // With the landing dip at zero, a second fall leaves no dip at all.
            Assert.Equal(0f, LowestAfterFall(), 3);
        }

        [Fact]
        public void WheelGoesInWhenFullyZoomedInUnlessAimingAndOutTo16()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Frames(5);
            for (int i = 0; i < 3; i++) Wheel(1f); // the crossbow's 3.2 m down to the game's 1 m
            Assert.Equal(1f, GameScene.Camera.GetDistance());
            // While aiming with Mouse1 held, a wheel-in step at the 1 m minimum does not enter
            // first person.
            Input.Press(KeyCode.Mouse1);
            Frames(20);
            Wheel(1f);
            Input.Release(KeyCode.Mouse1);
            Frames(30);
            Assert.False(InFirst);
            // Without aiming, the next wheel-in step at the minimum switches to first person and
            // posts the first-person message.
            Wheel(1f);
            Frames(5);
            Assert.True(InFirst);
            Assert.Equal("Birinci şahıs", Messages[^1]);

            // Wheel out leaves first person, sets the distance to 1.6 and posts the third-person
            // message.
            Wheel(-1f);
            Frames(5);
            Assert.False(InFirst);
            Assert.Equal(1.6f, GameScene.Camera.GetDistance());
            Assert.Equal("Üçüncü şahıs", Messages[^1]);

            // V returns to first person. In place mode, a wheel step out then leaves the camera in
            // first person.
            Tap(KeyCode.V);
            Player.m_placeMode = true;
            Frames(5);
            Wheel(-1f);
            Frames(5);
            Assert.True(InFirst);
        }

        [Fact]
        public void LeanMovesAndRollsTheEyeWhileAimingAndStopsShortOfAWall()
        {
            FirstPerson();
            Plugin.LeanEnabled.Value = true;
            Input.Press(KeyCode.Q);
            Frames(60);
            Assert.Equal(0f, FromEye.x, 3); // 'Lean only while aiming'
            Input.Press(KeyCode.Mouse1);
            Frames(120);
            // With aim held for 120 frames, the lean reaches 0.3 to the left with 0.06 forward and
            // a 12 degree roll.
            Near(new Vector3(-0.3f, 0f, 0.06f), FromEye);
            Assert.Equal(12f, Camera.transform.eulerAngles.z, 1);

            Box(Player.m_eye.position + Vector3.left * 0.85f, Vector3.one); // its side 0.35 m left of the eye
            Frames(2);
            // The wall 0.35 away halves the sideways lean from 0.3 to 0.15, and the roll falls in
            // the same ratio from 12 to 6 degrees.
            Near(new Vector3(-0.15f, 0f, 0.06f), FromEye);
            Assert.Equal(6f, Camera.transform.eulerAngles.z, 1);
        }

        [Fact]
        public void BodyCastsOnlyItsShadowInFirstPersonAndEverythingComesBackAfter()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Animator animator = Player.GetComponentInChildren<Animator>();
            // These modes are set away from the defaults before entering first person, so the
            // checks after leaving show the exact earlier values are restored rather than
            // defaults.
            Body.shadowCastingMode = ShadowCastingMode.TwoSided;
            animator.cullingMode = AnimatorCullingMode.CullCompletely;
            Tap(KeyCode.V);
            Frames(5);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Body.shadowCastingMode);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, InHand.shadowCastingMode);
            Assert.True(InHand.forceRenderingOff);
            // In first person the animator is set to AlwaysAnimate, so the body keeps animating
            // even though its mesh is not drawn.
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, animator.cullingMode);
            Assert.True(Player.IsVisible()); // the game hides it with the camera at the head; 'Show own shadow' shows it
            Plugin.FpOwnShadow.Value = false;
            Frames(2);
            Assert.False(Player.IsVisible());

            Tap(KeyCode.V);
            Frames(5);
            // Each value goes back to what it was: TwoSided for the body, On for the hand renderer
            // with rendering no longer forced off, and CullCompletely for the animator.
            Assert.Equal(ShadowCastingMode.TwoSided, Body.shadowCastingMode);
            Assert.Equal(ShadowCastingMode.On, InHand.shadowCastingMode);
            Assert.False(InHand.forceRenderingOff);
            Assert.Equal(AnimatorCullingMode.CullCompletely, animator.cullingMode);
            Assert.True(Player.IsVisible());
        }

        [Fact]
        public void SpineMovesAlongTheSunForTheRenderAndIsBackAfter()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Frames(5);
            Transform spine = Player.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Spine);
            Vector3 rest = spine.position, rendered = rest;
            // The post-render callback records where the spine is during the render, and the last
            // check shows it is back at rest afterwards.
            Camera.CameraCallback look = camera => rendered = spine.position;
            Camera.onPostRender += look;
            Tap(KeyCode.V);
            Frames(2);
            Camera.onPostRender -= look;
            // During the render the spine sits 0.9 along the sun's forward direction from its rest
            // position.
            Near(rest + GameScene.Sun.transform.forward * 0.9f, rendered);
            Near(rest, spine.position);
        }

        [Fact]
        public void DepthOfFieldStaysWithItsSettingOff()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            // With the no-depth-of-field setting off, first person leaves the profile's depth of
            // field enabled.
            Plugin.FpNoDepthOfField.Value = false;
            Tap(KeyCode.V);
            Frames(5);
            Assert.True(InFirst);
            Assert.True(DepthOfField);
        }
    }
}
