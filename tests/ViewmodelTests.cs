// The first-person crossbow (jobs 14 and 3) and the first-person arms (job 15).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace VelraVia.Tests
{
    public class ViewmodelTests : GameTest
    {
        /// <summary>
        /// Flags for reaching private static and instance fields, Viewmodel._root and
        /// Player.m_actionQueue, by reflection.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// _root is static, so it is read with a null target, and its transform is the parent of
        /// the copy and the arms.
        /// </summary>
        private static Transform Root => ((GameObject)typeof(Viewmodel).GetField("_root", Hidden).GetValue(null)).transform;
        /// <summary>
        /// Gives the first child of the root whose name starts with the prefix, or null when there
        /// is none.
        /// </summary>
        private static Transform Child(string start) =>
            Enumerable.Range(0, Root.childCount).Select(Root.GetChild).FirstOrDefault(c => c.name.StartsWith(start));
        private static Transform Copy => Child("VelraVia attach");
        private static Transform Arms => Child("VelraVia Arms");
        /// <summary>
        /// Passing true searches inactive children as well, so bones are found even while the arms
        /// are hidden.
        /// </summary>
        private static Transform Bone(string name) => Arms.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>A point of the copy in the camera root's space (x right, y up, z ahead).</summary>
        private static Vector3 InRoot(Transform t, Vector3 local) => Root.InverseTransformPoint(t.TransformPoint(local));
        /// <summary>The sight: the top of the rail above the middle of the bolt, as the table has it.</summary>
        private static Vector3 Sight => InRoot(Copy, new Vector3(0f, 0.075f, 0f));
        /// <summary>The copy's pitch, yaw and roll in the root, from -180 to 180.</summary>
        private static Vector3 Turn
        {
            get
            {
                // Euler angles come as 0 to 360, and DeltaAngle from 0 maps each into -180 to 180,
                // so 350 reads as -10.
                Vector3 e = Copy.localRotation.eulerAngles;
                return new Vector3(Mathf.DeltaAngle(0f, e.x), Mathf.DeltaAngle(0f, e.y), Mathf.DeltaAngle(0f, e.z));
            }
        }

        /// <summary>
        /// Bit 0 of i picks min or max x, bit 1 picks y and bit 2 picks z. For example, i = 5 gives
        /// max x, min y and max z, so the eight values of i cover every corner of the mesh bounds.
        /// </summary>
        private static Vector3[] Corners(Transform t)
        {
            Bounds b = t.GetComponent<MeshFilter>().sharedMesh.bounds;
            return Enumerable.Range(0, 8).Select(i => InRoot(t, new Vector3(i % 2 == 0 ? b.min.x : b.max.x,
                i / 2 % 2 == 0 ? b.min.y : b.max.y, i / 4 == 0 ? b.min.z : b.max.z))).ToArray();
        }

        /// <summary>
        /// No frames run after the tap, so the first Sight reading catches the copy before it has
        /// risen.
        /// </summary>
        private void FirstPerson()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Frames(2);
            Tap(KeyCode.V);
        }

        /// <summary>The same crossbow under another prefab name, its mesh turned.</summary>
        private static ItemDrop.ItemData Crossbow(string name, Quaternion turn)
        {
            // Instantiating gives a separate prefab, so renaming it and swapping its mesh leave
            // the scene's crossbow unchanged.
            GameObject prefab = Object.Instantiate(GameScene.Crossbow.m_dropPrefab);
            prefab.name = name;
            MeshFilter filter = prefab.transform.Find("attach").GetComponent<MeshFilter>();
            // A new mesh is built from the turned vertices, and Unity recalculates its bounds when
            // the vertices are set.
            filter.sharedMesh = new Mesh { vertices = filter.sharedMesh.vertices.Select(v => turn * v).ToArray() };
            // Shares m_shared with the real crossbow, so only the prefab name and the mesh differ.
            return new ItemDrop.ItemData { m_shared = GameScene.Crossbow.m_shared, m_dropPrefab = prefab };
        }

        [Fact]
        public void FirstPersonHoldsACopyWithItsMeshesOnlyUnderARootOnTheCamera()
        {
            FirstPerson();
            // Read before any frame has run, while the copy is still low.
            float raised = Sight.y;
            Frames(60);
            // The root sits exactly on the camera. Rotations are compared with ==, which uses
            // Quaternion's small tolerance.
            Assert.Equal(Camera.transform.position, Root.position);
            Assert.True(Camera.transform.rotation == Root.rotation);
            // The copy has only a transform, mesh filter and mesh renderer, while the player's own
            // attach object keeps its behaviour, collider and joint and stays at the hand.
            Assert.Equal(new[] { typeof(Transform), typeof(MeshFilter), typeof(MeshRenderer) },
                Copy.GetComponents<Component>().Select(c => c.GetType()));
            Transform own = Player.GetVisEquipment().m_rightHand.Find("attach(Clone)");
            Assert.All(new[] { typeof(MonoBehaviour), typeof(BoxCollider), typeof(Joint) }, t => Assert.NotNull(own.GetComponent(t)));
            Assert.Equal(Vector3.zero, own.localPosition);
            // Taken out, it comes up from below into the hip pose.
            Assert.True(raised < -0.25f, raised.ToString());
            Near(new Vector3(0.11f, -0.14f, 0.34f), Sight, 0.01f);
            Near(new Vector3(2f, -4f, 4f), Turn, 1f);

            // Switching the viewmodel off deactivates the root within one frame. Leaving first
            // person deactivates it with no frame between the tap and the check.
            Plugin.VmEnabled.Value = false;
            Frames(1);
            Assert.False(Root.gameObject.activeSelf);
            Plugin.VmEnabled.Value = true;
            Frames(1);
            Assert.True(Root.gameObject.activeSelf);
            Tap(KeyCode.V);
            Assert.False(Root.gameObject.activeSelf);
        }

        [Fact]
        public void AimingAndSprintingBringItToTheirPoses()
        {
            FirstPerson();
            Plugin.XbAimHeight.Value = 12f;
            Plugin.XbAimDistance.Value = 40f;
            // Bob is off so that nothing moves the aimed sight outside the 5 mm tolerance.
            Plugin.VmBob.Value = 0f;
            Input.Press(KeyCode.Mouse1);
            Frames(120);
            // On the crosshair's vertical line, 'Aim height' below it and 'Aim distance' ahead.
            Near(new Vector3(0f, -0.12f, 0.40f), Sight, 0.005f);
            Near(Vector3.zero, Turn, 1f);
            Input.Release(KeyCode.Mouse1);
            // Aim is released and sprint is Shift with W, and the sight must then settle in the
            // sprint pose within 2 cm.
            Input.Press(KeyCode.LeftShift);
            Input.Press(KeyCode.W);
            Frames(120);
            Near(new Vector3(0.12f, -0.24f, 0.30f), Sight, 0.02f);
            Near(new Vector3(18f, -38f, 22f), Turn, 3f);
        }

        /// <summary>
        /// The player's private action queue, whose entries are read as Player.MinorActionData.
        /// </summary>
        private static IList Queue => (IList)typeof(Player).GetField("m_actionQueue", Hidden).GetValue(Player);

        /// <summary>Runs the reload out (its end left unloaded when asked) and gives how far the front then kicks up.</summary>
        private static float KickAtReloadEnd(bool loaded)
        {
            // With loaded false, the queue is cleared once the head entry's m_time passes 1.95, so
            // the reload stops just short of its end.
            while (Player.IsReloadActionQueued())
            {
                if (!loaded && ((Player.MinorActionData)Queue[0]).m_time > 1.95f) Queue.Clear();
                Frames(1);
            }
            // end is the pitch as the queue empties, and the kick is end minus the lowest pitch
            // over the next 20 samples. For example, an end of -2 and a lowest of -2.5 give 0.5.
            float end = Turn.x, least = end;
            // Frames(1) runs in the loop's increment, after each sample, so the first sample is
            // taken before any frame.
            for (int i = 0; i < 20; i++, Frames(1)) least = Mathf.Min(least, Turn.x);
            return end - least;
        }

        [Fact]
        public void AShotKicksItBackAndTheReloadTipsItAwayWithTheLeftHandOnTheRailThenItSnapsBackLoaded()
        {
            FirstPerson();
            Plugin.VmIdle.Value = 0f;
            Frames(60);
            float z = Sight.z;
            Tap(KeyCode.Mouse0);
            Frames(4);
            // Four frames after the shot, the sight has moved more than 2 cm back toward the
            // camera.
            Assert.True(Sight.z < z - 0.02f, Sight.z.ToString());
            Frames(50);
            // Fifty frames later the reload has tipped the copy to a pitch below -15.
            Assert.True(Turn.x < -15f, Turn.ToString());
            // In the copy's space the left hand is above 0.075, the rail top used for Sight.
            Assert.True(Copy.InverseTransformPoint(Bone("LeftHand").position).y > 0.075f);
            float kick = KickAtReloadEnd(true);
            // A finished reload kicks by more than 0.3 and ends back in the hip pose. A cut-short
            // reload kicks by less than 0.05.
            Assert.True(kick > 0.3f, kick.ToString());
            Near(new Vector3(0.11f, -0.14f, 0.34f), Sight, 0.01f);
            Tap(KeyCode.Mouse0);
            kick = KickAtReloadEnd(false);
            Assert.True(kick < 0.05f, kick.ToString());
        }

        [Fact]
        public void PointAimKeyCantsItByPointAimTiltWhileAiming()
        {
            FirstPerson();
            // A cant of 20 shows as a roll of about -20 while aiming.
            Plugin.VmPointCant.Value = 20f;
            Input.Press(KeyCode.Mouse1);
            Frames(60);
            Tap(KeyCode.Mouse2);
            Frames(60);
            Assert.Equal("Nişan: yatık (point aim)", Player.m_messages.Last());
            Assert.InRange(Turn.z, -21f, -19f);
            Input.Release(KeyCode.Mouse1);
            Frames(60);
            // Once aim is released, the roll goes back to the hip pose's 3 to 5 degrees, and the
            // second Mouse2 tap turns the cant off.
            Assert.InRange(Turn.z, 3f, 5f);
            Tap(KeyCode.Mouse2);
            Assert.Equal("Nişan: düz", Player.m_messages.Last());
        }

        [Fact]
        public void ABoxRightInFrontPullsItBackUnlessThatIsOff()
        {
            FirstPerson();
            Frames(60);
            Transform eye = Camera.transform;
            // A 2 m by 2 m box, 0.1 thick, is placed 0.2 ahead of the camera and turned to face
            // it.
            var box = new GameObject("box").AddComponent<BoxCollider>();
            box.size = new Vector3(2f, 2f, 0.1f);
            box.transform.position = eye.position + eye.forward * 0.2f;
            box.transform.rotation = eye.rotation;
            Frames(60);
            // The sight is pulled from the hip pose's 0.34 ahead and 0.14 down to 0.20 ahead and
            // 0.18 down.
            Near(new Vector3(0.12f, -0.18f, 0.20f), Sight, 0.01f);
            Plugin.VmWallPull.Value = false;
            Frames(60);
            // With wall pull off, the copy returns to the hip pose despite the box.
            Near(new Vector3(0.11f, -0.14f, 0.34f), Sight, 0.01f);
        }

        /// <summary>How far the sight swings sideways over a second.</summary>
        private static float Swing()
        {
            // Thirty frames let the earlier change settle, then the spread of Sight.x is taken
            // over 60 single frames.
            Frames(30);
            float[] x = Enumerable.Range(0, 60).Select(i => { Frames(1); return Sight.x; }).ToArray();
            return x.Max() - x.Min();
        }

        [Fact]
        public void TurningMakesItLagAndSettleAndWalkingSwingsIt()
        {
            FirstPerson();
            Frames(60);
            float yaw = Turn.y;
            for (int i = 0; i < 6; i++)
            {
                // Six frames of mouse turn leave the copy's yaw more than a degree behind, and 60
                // frames later it is back within half a degree.
                Input.SetAxis("Mouse X", 4f);
                Frames(1);
            }
            Assert.True(Turn.y < yaw - 1f, Turn.ToString());
            Frames(60);
            Assert.InRange(Turn.y, yaw - 0.5f, yaw + 0.5f);
            Input.Press(KeyCode.W);
            Assert.True(Swing() > 0.02f);
            Plugin.VmBob.Value = 0f;
            Assert.True(Swing() < 0.003f);
        }

        [Fact]
        public void SizeSettingsScaleItAndASizeTheNearPlaneWouldCutIsPushedForward()
        {
            FirstPerson();
            Frames(60);
            // The hip scale is 0.7 by default. While aiming, 1.8 equals Size 1.2 times Aim size
            // 1.5, with the sight 0.30 ahead.
            Assert.Equal(0.7f, Copy.localScale.x, 3);
            Plugin.XbSize.Value = 1.2f;
            Plugin.XbAimSize.Value = 1.5f;
            Input.Press(KeyCode.Mouse1);
            Frames(120);
            Assert.Equal(1.8f, Copy.localScale.x, 2);
            Assert.Equal(0.30f, Sight.z, 3);
            Plugin.XbSize.Value = 0.4f;
            Plugin.XbAimSize.Value = 0.5f;
            Frames(60);
            // The near plane is divided by the root's scale, so it compares directly with corners
            // given in root space.
            float near = Camera.nearClipPlane / Root.localScale.z;
            // With the smaller sizes, the copy is pushed forward past 0.33, and every bounds
            // corner must lie beyond the near plane.
            Assert.True(Sight.z > 0.33f, Sight.z.ToString());
            Assert.All(Corners(Copy), c => Assert.True(c.z > near, c + " " + near));
        }

        [Fact]
        public void RotationPerItemTurnsTheCopyAboutItsLengthAndChangingItRebuildsTheCopy()
        {
            FirstPerson();
            Plugin.VmIdle.Value = 0f;
            Frames(90);
            Transform before = Copy;
            Quaternion turn = before.localRotation;
            // A row for CrossbowArbalest rolls the copy 90 degrees about its length, and changing
            // the row rebuilds it.
            Plugin.VmItemRotations.Value = "CrossbowArbalest = 0, 0, 90";
            Frames(120);
            // before == null uses Unity's equality for destroyed objects, which shows the old copy
            // was destroyed.
            Assert.True(before == null);
            Assert.InRange(Vector3.Angle(turn * Vector3.forward, Copy.localRotation * Vector3.forward), 0f, 1f);
            Assert.InRange(Vector3.Angle(turn * Vector3.up, Copy.localRotation * Vector3.up), 89f, 91f);
        }

        /// <summary>
        /// Subtracts the component-wise minimum of the points from their maximum, giving the size
        /// of their box along the root's axes.
        /// </summary>
        private static Vector3 Extent(Vector3[] points) =>
            points.Aggregate(Vector3.Max) - points.Aggregate(Vector3.Min);

        [Fact]
        public void ACrossbowNotInTheTableIsJudgedFromItsBoundsAndTheLogNamesEachOnce()
        {
            FirstPerson();
            Plugin.VmIdle.Value = 0f;
            Frames(60);
            // The table crossbow's up direction and sight are the reference the rolled copies are
            // compared with.
            Vector3 up = Copy.localRotation * Vector3.up, sight = Sight;
            Quaternion rolled = Quaternion.Euler(0f, 0f, 90f);
            // CrossbowRolled is not in the table, so its turn and roll come from its bounds, found
            // here as a roll of 90, and the log says so.
            Player.EquipItem(Crossbow("CrossbowRolled", rolled));
            Frames(60);
            Assert.Contains(Log, l => l.Contains("Viewmodel: CrossbowRolled judged from its size (not in the table), turn 0.0, roll 90."));
            Vector3 size = Extent(Corners(Copy));
            // In root space its box is more than three times as wide as it is tall, so the copy
            // lies flat in view.
            Assert.True(size.x > 3f * size.y, size.ToString());
            // The roll is undone, top side up, and the top of its bounds is the rail under the sight.
            Assert.InRange(Vector3.Angle(up, Copy.localRotation * (rolled * Vector3.up)), 0f, 1f);
            Near(sight, InRoot(Copy, rolled * new Vector3(0f, 0.075f, 0f)), 0.005f);
            // A table row with a 90 degree roll undoes it too.
            Player.EquipItem(Crossbow("VACrossbowModerNew", rolled));
            Frames(60);
            Assert.InRange(Vector3.Angle(up, Copy.localRotation * (rolled * Vector3.up)), 0f, 1f);
            // A name in the table keeps the table's shape, though its bounds look rolled.
            Player.EquipItem(Crossbow("CrossbowRipper", rolled));
            Frames(60);
            Assert.Contains(Log, l => l.Contains("Viewmodel: CrossbowRipper from the crossbow table, turn 0.0, roll 0."));
            size = Extent(Corners(Copy));
            // Here the box is more than three times as tall as it is wide, because the table's
            // roll of 0 leaves the rolled mesh on its side.
            Assert.True(size.y > 3f * size.x, size.ToString());
            GameScene.Equip(GameScene.Crossbow);
            Frames(10);
            // Equipping the first crossbow again adds no second table line for it, so each name is
            // logged once.
            Assert.Single(Log, l => l.Contains("Viewmodel: CrossbowArbalest from the crossbow table"));
        }

        [Fact]
        public void ArmsCopiedFromTheBodyHoldTheGripsWithCurledFingers()
        {
            FirstPerson();
            Frames(60);
            Assert.True(Arms.gameObject.activeSelf);
            // The arms are drawn by a skinned renderer named body, copied from the player's body.
            Assert.Equal("body", Arms.GetComponentInChildren<SkinnedMeshRenderer>().name);
            Transform right = Bone("RightHand"), left = Bone("LeftHand");
            // The right hand under the rail at the sight, the left under the forestock, each within a few centimetres.
            Assert.True(Copy.InverseTransformPoint(right.position).y < 0.075f);
            Assert.True(Vector3.Distance(right.position, Copy.TransformPoint(new Vector3(0f, 0.075f, 0f))) < 0.04f);
            Assert.True(Copy.InverseTransformPoint(left.position).y < -0.045f);
            Assert.True(Vector3.Distance(left.position, Copy.TransformPoint(new Vector3(0f, -0.045f, 0.199f))) < 0.03f);
            // The two-bone solve keeps the arm's lengths.
            Assert.Equal(0.28f, Vector3.Distance(InRoot(Bone("RightArm"), Vector3.zero), InRoot(Bone("RightForeArm"), Vector3.zero)), 3);
            // By default the right index finger is bent about 30 degrees and the left about 25. A
            // curl of 0 straightens the right one to within half a degree.
            Assert.InRange(Quaternion.Angle(Quaternion.identity, Bone("RightHandIndex1").localRotation), 29f, 31f);
            Assert.InRange(Quaternion.Angle(Quaternion.identity, Bone("LeftHandIndex1").localRotation), 24f, 26f);
            Plugin.XbFingerCurl.Value = 0f;
            Frames(1);
            Assert.InRange(Quaternion.Angle(Quaternion.identity, Bone("RightHandIndex1").localRotation), 0f, 0.5f);
        }

        [Fact]
        public void ArmsOffsetMovesTheShouldersAndTheCopyIsPulledTowardGripsOutOfReach()
        {
            FirstPerson();
            Frames(60);
            Vector3 At(string bone) => InRoot(Bone(bone), Vector3.zero);
            // Root-space positions taken before the offset changes, so the test can show the hands
            // stay at the grips while the shoulders move.
            Vector3 shoulder = At("RightArm"), right = At("RightHand"), left = At("LeftHand");
            // The forestock lies past the left arm's reach: the copy comes forward until the arm spans 97 % of its length.
            Assert.Equal(0.97f * 0.53f, Vector3.Distance(At("LeftArm"), left), 3);
            // Raising the shoulders by 0.1 lifts them more than 5 cm, while both hands stay within
            // 2 mm of where they were.
            Plugin.VmArmsOffset.Value = "0, 0.1, 0";
            Frames(1);
            Assert.True(At("RightArm").y > shoulder.y + 0.05f, At("RightArm").ToString());
            Near(right, At("RightHand"), 0.002f);
            Near(left, At("LeftHand"), 0.002f);
            // Pulled in by no more than 0.3, the arms stretch straight toward the grips and stay short of them.
            Plugin.VmArmsOffset.Value = "0, 0, -1";
            Frames(1);
            Assert.True(Vector3.Distance(At("RightHand"), right) > 0.3f);
            // 0.999 times 0.53 is about 0.529, so the left arm is almost straight but still short
            // of its full length.
            Assert.Equal(0.999f * 0.53f, Vector3.Distance(At("LeftArm"), At("LeftHand")), 3);
        }

        [Fact]
        public void ArmsHideWhenSwitchedOffOrInADodgeAndAreRebuiltForNewChestArmor()
        {
            FirstPerson();
            Frames(30);
            GameObject rig = Arms.gameObject;
            // Switching the arms off deactivates the rig within one frame, and switching them on
            // reactivates the same object.
            Plugin.VmArms.Value = false;
            Frames(1);
            Assert.False(rig.activeSelf);
            Plugin.VmArms.Value = true;
            Frames(1);
            Assert.True(rig.activeSelf);
            Input.Press(KeyCode.Mouse1);
            // A dodge while aiming hides the arms at once, since the check follows the tap with no
            // frame between them.
            Tap(KeyCode.Space);
            Assert.True(Player.InDodge());
            Assert.False(rig.activeSelf);
            Input.Release(KeyCode.Mouse1);
            Frames(60);
            Assert.True(rig.activeSelf);
            // New chest armor destroys the old rig within one frame and builds a new one that
            // includes a chest renderer, as the log line confirms.
            Player.GetVisEquipment().SetChestItem(GameScene.ChestArmor);
            Frames(1);
            Assert.True(rig == null);
            Assert.Contains(Arms.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "chest");
            Assert.Contains(Log, l => l.Contains("Arms: first person arms made from the body and 1 chest armor parts."));
        }
    }
}
