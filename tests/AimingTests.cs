// Aiming with the block button, shots to the crosshair, aimed spread, shot kick and crossbow pushback (jobs 8, 9, 10).
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VelraVia.Tests
{
    public class AimingTests : GameTest
    {
        /// <summary>
        /// Private fields of Attack, read through Harmony's AccessTools; Spread reads both of them
        /// on the weapon's attack and on the ammo's attack.
        /// </summary>
        private static readonly FieldInfo Accuracy = AccessTools.Field(typeof(Attack), "m_projectileAccuracy");
        private static readonly FieldInfo AccuracyMin = AccessTools.Field(typeof(Attack), "m_projectileAccuracyMin");
        /// <summary>
        /// Filled by Probe, which runs as a static Harmony postfix on GetProjectileSpawnPoint, so
        /// it holds the spread as it stood while a shot was being spawned; it is static because the
        /// postfix has no test instance to write to.
        /// </summary>
        private static float[] _inBurst;

        /// <summary>The weapon's and the ammo's spread: accuracy and its minimum.</summary>
        private static float[] Spread()
        {
            // Needs both a current weapon and an ammo item, or the member access throws on null;
            // the four values come out as weapon accuracy, weapon minimum, ammo accuracy, ammo
            // minimum, the order the burst test compares against.
            Attack weapon = Player.GetCurrentWeapon().m_shared.m_attack, ammo = Player.m_ammoItem.m_shared.m_attack;
            return new[] { (float)Accuracy.GetValue(weapon), (float)AccuracyMin.GetValue(weapon),
                (float)Accuracy.GetValue(ammo), (float)AccuracyMin.GetValue(ammo) };
        }

        private static void Probe() => _inBurst = Spread();

        private void AimCrossbow()
        {
            // Leaves the block button (Mouse1) held, then lets 60 frames pass before the caller
            // measures or fires.
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Input.Press(KeyCode.Mouse1);
            Frames(60);
        }

        /// <summary>A thin box across the camera's line, this far out; gives where the line meets it.</summary>
        private static Vector3 BoxOnCrosshair(float distance, string layer = "Default")
        {
            Transform camera = GameScene.Camera.transform;
            var box = new GameObject("target") { layer = LayerMask.NameToLayer(layer) };
            // The box is 0.02 thick along the camera's forward, so the returned point lies on its
            // near face, 0.01 short of its centre: for distance 40 it is 39.99 out.
            box.transform.position = camera.position + camera.forward * distance;
            box.transform.rotation = camera.rotation;
            box.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.02f);
            return camera.position + camera.forward * (distance - 0.01f);
        }

        /// <summary>Presses the attack button once and gives the shot fired.</summary>
        private static Projectile Fire()
        {
            // The count must rise by exactly one during the tap, so none or several shots fail the
            // test; the new shot is then the last entry in Projectile.s_fired.
            int before = Projectile.s_fired.Count;
            Tap(KeyCode.Mouse0);
            Assert.Equal(before + 1, Projectile.s_fired.Count);
            return Projectile.s_fired[^1];
        }

        /// <summary>Flies the shot on until it crosses the plane at the point (the scene looks along +z), and gives
        /// how far off the point it crosses.</summary>
        private static float Miss(Projectile shot, Vector3 point)
        {
            // Steps one frame at a time while the shot is short of the point's z, remembering the
            // position before each step, then interpolates where z equals the point's: last z 38,
            // now z 42, point z 40 gives fraction 0.5, halfway between the two positions.
            Vector3 last = shot.transform.position;
            while (shot.transform.position.z < point.z)
            {
                last = shot.transform.position;
                Frames(1);
            }
            Vector3 now = shot.transform.position;
            return (Vector3.Lerp(last, now, (point.z - last.z) / (now.z - last.z)) - point).magnitude;
        }

        /// <summary>Over the frames after a shot: the most the view pitches up off the eye's look, and the
        /// crosshair's widest reach right of the middle of the screen.</summary>
        private static (float, float) AfterShot()
        {
            // kick is the angle between the eye's look and the camera's forward, positive when the
            // camera points higher; reach is the rightmost centre x among the entries in
            // GUI.Drawn, less half the screen width. Each keeps its largest value over the 15
            // frames.
            float kick = 0f, reach = 0f;
            for (int i = 0; i < 15; i++)
            {
                Frames(1);
                Vector3 look = Player.m_eye.forward, view = GameScene.Camera.transform.forward;
                kick = Mathf.Max(kick, Vector3.Angle(look, view) * Mathf.Sign(view.y - look.y));
                reach = Mathf.Max(reach, UnityEngine.GUI.Drawn.Max(d => d.center.x) - Screen.width / 2);
            }
            return (kick, reach);
        }

        [Fact]
        public void HoldingTheBlockButtonWithABowAimsAndLettingGoEndsIt()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.W);
            Input.Press(KeyCode.Mouse1);
            Frames(60);
            float yaw = Player.m_lookYaw;
            // A mouse move of 10 on X for one frame; while aiming, the turn is expected to be 0.65
            // of it, 6.5 on m_lookYaw.
            Input.SetAxis("Mouse X", 10f);
            Frames(1);

            // With a bow, the held block button must aim rather than block, so neither blocking
            // flag may be set.
            Assert.False(Player.m_block || Player.m_blockHold);
            // Walking forward at 4 is expected to slow to 0.55 of it while aiming, 2.2, compared
            // to 2 decimal places; the field of view is expected at 0.8 of 65, 52.
            Assert.Equal(4f * 0.55f, Player.GetVelocity().magnitude, 2);
            Assert.Equal(10f * 0.65f, Player.m_lookYaw - yaw, 2);
            Assert.True(Player.AlwaysRotateCamera());
            Near(new Vector3(0.6f, 0.15f, -1.6f), FromEye, 0.01f);
            Assert.Equal(65f * 0.8f, Camera.fieldOfView, 1);

            Input.Release(KeyCode.Mouse1);
            // 60 frames are given for speed, camera offset and field of view to return to their
            // unaimed values.
            Frames(60);
            Assert.Equal(4f, Player.GetVelocity().magnitude, 2);
            Assert.False(Player.AlwaysRotateCamera());
            Near(new Vector3(0.45f, 0.1f, -3.2f), FromEye, 0.01f);
            Assert.Equal(65f, Camera.fieldOfView, 1);
        }

        [Fact]
        public void ToggleAimFlipsOnEachPressAndPuttingTheBowAwayEndsIt()
        {
            Start();
            Plugin.AimButton.Value = AimButtonMode.Toggle;
            GameScene.Equip(GameScene.Bow);
            Tap(KeyCode.Mouse1);
            Assert.True(Aiming.IsAiming);
            Tap(KeyCode.Mouse1);
            Assert.False(Aiming.IsAiming);

            // Starts an aim, then swaps to the sword and back: the aim must not survive the weapon
            // change even though the bow returns.
            Tap(KeyCode.Mouse1);
            GameScene.Equip(GameScene.Sword);
            Frames(1);
            GameScene.Equip(GameScene.Bow);
            Frames(1);
            Assert.False(Aiming.IsAiming);
        }

        [Fact]
        public void SprintEndsTheAimUntilTheRunStopsOrIsItselfBlocked()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.Mouse1);
            Input.Press(KeyCode.W);
            Input.Press(KeyCode.LeftShift);
            Frames(5);
            Assert.False(Aiming.IsAiming);
            Assert.True(Player.IsRunning());
            Input.Release(KeyCode.LeftShift);
            Frames(5);
            Assert.True(Aiming.IsAiming);

            // Once sprinting is blocked, shift no longer breaks the aim and the player does not
            // run.
            Plugin.SprintWhileAiming.Value = SprintRule.Blocked;
            Input.Press(KeyCode.LeftShift);
            Frames(5);
            Assert.True(Aiming.IsAiming);
            Assert.False(Player.IsRunning());
        }

        [Fact]
        public void JumpWhileAimingDodgesOnlyWithTheOption()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.Mouse1);
            Frames(5);
            Tap(KeyCode.Space);
            Assert.True(Player.InDodge());
            Assert.True(Player.IsOnGround());

            // The 60 frames let the dodge end first; with the option off, space is expected to
            // jump instead, leaving the ground.
            Frames(60);
            Plugin.JumpDodges.Value = false;
            Tap(KeyCode.Space);
            Assert.False(Player.InDodge());
            Assert.False(Player.IsOnGround());
        }

        [Fact]
        public void TheBlockButtonBlocksWithMeleeAndWithStaffsUnlessTheyAim()
        {
            Start();
            // The button is pressed before any weapon is held, so the block hold must follow each
            // equip; the staff blocks until AimWithStaffs is set, and one more frame then turns
            // the hold into an aim.
            Input.Press(KeyCode.Mouse1);
            GameScene.Equip(GameScene.Sword);
            Frames(1);
            Assert.True(Player.m_blockHold);
            GameScene.Equip(GameScene.Staff);
            Frames(1);
            Assert.True(Player.m_blockHold);
            Assert.False(Aiming.IsAiming);

            Plugin.AimWithStaffs.Value = true;
            Frames(1);
            Assert.False(Player.m_blockHold);
            Assert.True(Aiming.IsAiming);
        }

        [Fact]
        public void DrawingABowWithoutTheAimButtonMovesTheViewDrawZoomOfTheWay()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.Mouse0);
            Frames(50);
            // 50 frames of drawing without the aim button are expected to put the view halfway:
            // field of view 65 × lerp(1, 0.8, 0.5) = 58.5 and the camera lerp(3.2, 1.6, 0.5) = 2.4
            // behind the eye.
            Assert.Equal(65f * Mathf.Lerp(1f, 0.8f, 0.5f), Camera.fieldOfView, 1);
            Assert.Equal(-Mathf.Lerp(3.2f, 1.6f, 0.5f), FromEye.z, 1);
        }

        [Fact]
        public void AimingWithABowHoldsItsDrawPoseUntilTheAimEnds()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Animator animator = Player.GetComponentInChildren<Animator>();
            // A half draw is set first, so the test can see the aim reset drawpercent to 0 while
            // bow_aim holds the pose.
            animator.SetFloat("drawpercent", 0.5f);
            Input.Press(KeyCode.Mouse1);
            Frames(2);
            Assert.True(animator.GetBool("bow_aim"));
            Assert.Equal(0f, animator.GetFloat("drawpercent"));

            Input.Release(KeyCode.Mouse1);
            Frames(2);
            Assert.False(animator.GetBool("bow_aim"));
            Input.Press(KeyCode.Mouse1);
            Frames(2);
            // The aim is started twice, but the found draw state must be logged exactly once.
            Assert.Single(Log, l => l.Contains("Aim pose: draw state \"bow_aim\" found."));
        }

        [Fact]
        public void ACrossbowShotLeavesForTheCrosshairPointRaisedAgainstDropAndFliesThroughIt()
        {
            AimCrossbow();
            Vector3 point = BoxOnCrosshair(40f);
            Projectile shot = Fire();
            // straight is the line from the spawn point to the crosshair point, and leaves is the
            // shot's first heading. Because the scene looks along +z and the aimed camera sits 0.6
            // right of the eye, a positive x means the shot turned toward the point. Only y may
            // differ from the straight line, raised against drop.
            Vector3 straight = (point - shot.transform.position).normalized, leaves = shot.transform.forward;

            Assert.Equal(straight.x, leaves.x, 4);
            Assert.True(leaves.x > 0.005f, "toward the crosshair point, not along the player's own line");
            Assert.True(leaves.y > straight.y + 0.001f, "higher than the straight line");
            Assert.True(Miss(shot, point) < 0.03f);
        }

        [Fact]
        public void WithNothingUnderTheCrosshairOrNoCompensationTheShotFliesStraightAndTheLaunchAngleRaisesIt()
        {
            AimCrossbow();
            Transform camera = GameScene.Camera.transform;
            // No target is placed, so the shot is expected along the line to a point 300 out on
            // the camera's forward.
            Vector3 far = camera.position + camera.forward * 300f;
            Projectile shot = Fire();
            Near((far - shot.transform.position).normalized, shot.transform.forward, 1e-4f);

            Plugin.DropCompensation.Value = false;
            // Launch angle 10 is written into a private field through Traverse. With drop
            // compensation off, the shot should be the straight line pitched up by 10: up ×
            // straight points right for a shot along +z, and a turn of -10 about it raises the
            // nose.
            Traverse.Create(GameScene.Crossbow.m_shared.m_attack).Field("m_launchAngle").SetValue(10f);
            Frames(150);
            Vector3 point = BoxOnCrosshair(40f);
            shot = Fire();
            Vector3 straight = (point - shot.transform.position).normalized;
            Near(Quaternion.AngleAxis(-10f, Vector3.Cross(Vector3.up, straight)) * straight, shot.transform.forward, 1e-4f);
        }

        [Fact]
        public void ShotsKeepTheGamesDirectionForAPointMoreThan60DegreesOffOrWithTheOptionOff()
        {
            AimCrossbow();
            // Just past the eye, beside and above the spawn point: about 75 degrees off the eye's look.
            BoxOnCrosshair(-FromEye.z + 0.15f, "hitbox");
            Near(Player.m_eye.forward, Fire().transform.forward, 1e-4f);

            // With ShotsToCrosshair off, even a reachable box 40 out must leave the shot on the
            // eye's look.
            Plugin.ShotsToCrosshair.Value = false;
            BoxOnCrosshair(40f);
            Frames(150);
            Near(Player.m_eye.forward, Fire().transform.forward, 1e-4f);
        }

        [Fact]
        public void AimedBurstsFireWithTheWeaponsAndTheAmmosSpreadScaledAndPutThemBack()
        {
            Start();
            var probe = new Harmony("aiming-tests-probe");
            // The postfix is removed by UnpatchAll on its own id before the asserts run.
            probe.Patch(AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint"),
                postfix: new HarmonyMethod(typeof(AimingTests), nameof(Probe)));
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.Mouse1);
            Input.Press(KeyCode.Mouse0);
            Frames(60);
            Input.Release(KeyCode.Mouse0);
            Frames(1);
            // Mouse1 is never released, so the crossbow shot below is aimed as well.
            float[] bow = _inBurst, bowAfter = Spread();
            GameScene.Equip(GameScene.Crossbow);
            Frames(30);
            Fire();
            probe.UnpatchAll(probe.Id);

            // The bow's spread at rest is 20, 1, 1, 1. The probe is expected to see it halved
            // while aimed, and the values must be back once the shot is done. The aimed crossbow
            // at 2, 2, 1, 1 is expected to fire with all four at zero and to get them back after
            // the shot.
            Assert.Equal(new[] { 10f, 0.5f, 0.5f, 0.5f }, bow);
            Assert.Equal(new[] { 20f, 1f, 1f, 1f }, bowAfter);
            Assert.Equal(new float[4], _inBurst);
            Assert.Equal(new[] { 2f, 2f, 1f, 1f }, Spread());
        }

        [Fact]
        public void ShotsKickTheViewUpAndTheCrosshairOutCrossbowsHarder()
        {
            Start();
            Plugin.XhUse.Value = CrosshairUse.Everywhere;
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.Mouse0);
            // Drawing for 30 frames and releasing fires the bow, and AfterShot right after that
            // measures its kick. The crossbow's resting reach is measured before its shot, so the
            // crosshair's growth is compared against its own rest.
            Frames(30);
            Input.Release(KeyCode.Mouse0);
            float bow = AfterShot().Item1;
            GameScene.Equip(GameScene.Crossbow);
            Frames(45);
            float rest = AfterShot().Item2;
            Fire();
            (float crossbow, float reach) = AfterShot();

            // The bow's kick must lie between 0.4 and 0.8, and the crossbow's must be 1.6 times
            // it.
            Assert.InRange(bow, 0.5f * 0.8f, 0.8f);
            Assert.True(reach > rest + 5f, $"crosshair reach {rest} -> {reach}");
            Assert.Equal(1.6f, crossbow / bow, 2);
        }

        [Fact]
        public void CrossbowKickOffLeavesTheViewButKicksTheCrosshair()
        {
            Start();
            Plugin.XhUse.Value = CrosshairUse.Everywhere;
            Plugin.CrossbowShotKick.Value = false;
            GameScene.Equip(GameScene.Crossbow);
            Frames(30);
            float rest = AfterShot().Item2;
            Fire();
            (float kick, float reach) = AfterShot();
            // Exactly 0: with this option off the view must not pitch at all, though the crosshair
            // still spreads.
            Assert.Equal(0f, kick);
            Assert.True(reach > rest + 5f, $"crosshair reach {rest} -> {reach}");
        }

        [Fact]
        public void CrossbowPushbackOffKeepsThePlayerInPlaceAndTheWeaponsValue()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Plugin.CrossbowPushback.Value = false;
            Frames(10);
            Vector3 stood = Player.transform.position;
            Fire();
            Frames(60);
            // Exact equality: with pushback off the player must not move at all, and the crossbow
            // keeps its m_recoilPushback of 5, so the option must not work by rewriting the
            // weapon's value.
            Assert.Equal(stood, Player.transform.position);
            Assert.Equal(5f, GameScene.Crossbow.m_shared.m_attack.m_recoilPushback);

            Plugin.CrossbowPushback.Value = true;
            Frames(100);
            Fire();
            Frames(60);
            // The scene looks along +z, so being pushed back means z drops by more than 1 after
            // the shot.
            Assert.True(stood.z - Player.transform.position.z > 1f, $"pushed from {stood} to {Player.transform.position}");
        }
    }
}
