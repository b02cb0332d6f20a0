/*
 * Runs the player through frames in the test scene and checks five things: the spine bend while
 * aiming a bow, the look-at weights, the bow string pull on the bow mesh, crossbow facing, and the
 * strafe legs taken from a second animated copy. Bone and AimPitch.Find read bones by name. Look
 * sets the pitch directly, and Step poses the player's and the copy's LeftUpLeg before one frame,
 * so the returned angle shows how much of the copy's pose reached the player. Each test calls
 * Start first, then sets Plugin values and equipment before pressing keys, because the frames that
 * follow read them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VelraVia.Tests
{
    /// <summary>Aim body pitch and the softened look-at, the bow string pull, crossbow strafing and strafe steps.</summary>
    public class BodyTests : GameTest
    {
        /// <summary>
        /// Looks up a bone anywhere under the player's transform. Every bone assertion below goes
        /// through it.
        /// </summary>
        private static Transform Bone(string name) => AimPitch.Find(Player.transform, name);

        /// <summary>
        /// The first Animator among the player's children; the look-at weights and animation
        /// parameters are read from it.
        /// </summary>
        private static Animator Animator => Player.GetComponentInChildren<Animator>();

        /// <summary>How far the upper chest leans back, in degrees.</summary>
        private static float Lean(Player player) =>
            -Mathf.DeltaAngle(0f, AimPitch.Find(player.transform, "Spine2").eulerAngles.x);

        /// <summary>
        /// The five weights come in a fixed order: overall, body, head, eyes, clamp. The expected
        /// arrays below use the same order.
        /// </summary>
        private static float[] LookAt(Animator a) =>
            new[] { a.lookAtWeight, a.lookAtBodyWeight, a.lookAtHeadWeight, a.lookAtEyesWeight, a.lookAtClampWeight };

        /// <summary>Looks this many degrees up (set directly: the look is slowed while aiming).</summary>
        private static void Look(float up)
        {
            // A negative look pitch means up, so Look(30) stores -30. The single frame after it
            // applies the pitch before the test reads anything.
            Player.m_lookPitch = -up;
            Frames(1);
        }

        /// <summary>
        /// The mesh filter of the item in the left hand. The string tests compare its sharedMesh
        /// vertices before and after drawing.
        /// </summary>
        private static MeshFilter BowFilter => AimPitch.LeftItem(Player).GetComponent<MeshFilter>();

        /// <summary>
        /// Searched by name on every access and null while no copy exists, which is why Step checks
        /// it before posing the copy.
        /// </summary>
        private static GameObject Copy => GameObject.Find("VelraVia Strafe Legs");

        /// <summary>One walking frame. The player's thigh starts in its crossbow walk pose (rest) and the copy's is
        /// 40 degrees into the blocking walk, as the two animations would pose them; gives the player's thigh after.</summary>
        private static float Step(float stick = 0f)
        {
            // The player's thigh is reset to identity on every step, so the result measures only
            // what this one frame lays onto it.
            Bone("LeftUpLeg").localRotation = Quaternion.identity;
            // Without a copy only the player's thigh is posed, so nothing can be carried over and
            // the step returns 0.
            if (Copy != null) AimPitch.Find(Copy.transform, "LeftUpLeg").localRotation = Quaternion.Euler(40f, 0f, 0f);
            Input.SetAxis("Horizontal", stick);
            Frames(1);
            // The angle from rest in degrees: 40 means the copy's pose was laid on fully, 0 means
            // not at all.
            return Quaternion.Angle(Quaternion.identity, Bone("LeftUpLeg").localRotation);
        }

        [Fact]
        public void AimingABowLookingUpBendsTheSpineToTheLookEasingIn()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Look(30f);
            Input.Press(KeyCode.Mouse1);
            Frames(5);
            // Five frames after pressing aim the lean is between 5 and 25 degrees, not yet at 30,
            // which shows the bend eases in rather than jumping.
            Assert.InRange(Lean(Player), 5f, 25f);
            Frames(6);

            // Spine, Chest and UpperChest take 25, 35 and 40 percent of the 30 degrees.
            var shares = new[] { "Spine", "Spine1", "Spine2" }.Select(b => -Mathf.DeltaAngle(0f, Bone(b).localEulerAngles.x));
            // Rounding to hundredths absorbs float noise. 25, 35 and 40 percent of 30 give 7.5,
            // 10.5 and 12, which add up to the whole 30.
            Assert.Equal(new[] { 7.5f, 10.5f, 12f }, shares.Select(s => Mathf.Round(s * 100f) / 100f));
            // Within 0.1 degrees of the eye's direction, so the three shares together turn the
            // upper chest all the way to the look.
            Assert.True(Vector3.Angle(Bone("Spine2").forward, Player.m_eye.forward) < 0.1f, "the chest faces the look");
        }

        [Fact]
        public void TheBendIsHeldWithinTheLimitThenScaledByTheStrength()
        {
            Start();
            // The 60 degree look is first held at the 45 limit and then halved to 22.5. Scaling
            // before the limit would give 30 instead.
            Plugin.AimPitchLimit.Value = 45f;
            Plugin.AimPitchStrength.Value = 0.5f;
            GameScene.Equip(GameScene.Bow);
            Look(60f);
            Input.Press(KeyCode.Mouse1);
            Frames(20);
            Assert.Equal(22.5f, Lean(Player), 2);
        }

        [Fact]
        public void TheBendIsUndoneEachFrameSoItFollowsTheLookAndKeepsWhatTheAnimationPosed()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Look(30f);
            Input.Press(KeyCode.Mouse1);
            Frames(60);
            // After 60 frames the easing is over and the lean matches the whole look.
            Assert.Equal(30f, Lean(Player), 2);
            Look(0f);
            // With aim already held, a new pitch shows in the very next frame. Only entering aim
            // eases in.
            Assert.Equal(0f, Lean(Player), 2);

            // The animation turns Spine1 aside: the bend goes onto that pose instead of putting back the old one.
            Look(30f);
            // The bone is posed before the frame runs, standing in for what the animation would
            // set this frame.
            Bone("Spine1").localRotation = Quaternion.Euler(0f, 20f, 0f);
            Frames(1);
            // Spine1's share is 35 percent of 30, which is 10.5. It is multiplied on the left,
            // which pitches the bone about its parent's axes on top of the 20 degree turn.
            Quaternion expected = Quaternion.AngleAxis(-10.5f, Vector3.right) * Quaternion.Euler(0f, 20f, 0f);
            Assert.True(Quaternion.Angle(expected, Bone("Spine1").localRotation) < 0.1f);
        }

        [Fact]
        public void TheLookAtGivesWayWhileTheTorsoBendsAndComesBackAfter()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Look(30f);
            // The weights the game uses while the player is not aiming, in LookAt order.
            float[] game = { 0.5f, 0.1f, 1f, 0f, 0.5f };
            Assert.Equal(game, LookAt(Animator));

            Input.Press(KeyCode.Mouse1);
            Frames(5);
            // Part way after five frames, so the look-at fades out gradually.
            Assert.InRange(Animator.lookAtWeight, 0.05f, 0.45f);
            Frames(10);
            // Once fully aimed every weight is 0 except the clamp, which stays at the game's 0.5.
            Assert.Equal(new[] { 0f, 0f, 0f, 0f, 0.5f }, LookAt(Animator));

            Input.Release(KeyCode.Mouse1);
            Frames(15);
            // Fifteen frames after release the game's weights are back and the spine no longer
            // leans.
            Assert.Equal(game, LookAt(Animator));
            Assert.Equal(0f, Lean(Player), 3);
        }

        [Fact]
        public void AnotherPlayerBendsByItsAnimatorsBowAim()
        {
            Start();
            // A second player is cloned. It is never given aim input, so it can only bend through
            // its own animator.
            Player other = Object.Instantiate(Player);
            other.m_lookPitch = -30f;
            Frames(15);
            Assert.Equal(0f, Lean(other), 3);

            other.GetComponentInChildren<Animator>().SetBool("bow_aim", true);
            Frames(15);
            // Setting the animator's bow_aim bool is enough to make the clone bend the full 30
            // degrees, while the local player, which is not aiming, stays straight.
            Assert.Equal(30f, Lean(other), 2);
            Assert.Equal(0f, Lean(Player), 3);
        }

        [Fact]
        public void AimBodyPitchOffLeavesTheSpineAndTheLookAt()
        {
            Start();
            // With the bend turned off, the lean stays at 0 and the overall look-at weight keeps
            // the game's 0.5 even while aiming.
            Plugin.AimBodyPitch.Value = false;
            GameScene.Equip(GameScene.Bow);
            Look(30f);
            Input.Press(KeyCode.Mouse1);
            Frames(20);
            Assert.Equal(0f, Lean(Player), 3);
            Assert.Equal(0.5f, Animator.lookAtWeight);
        }

        [Fact]
        public void DrawingABowPullsItsStringToTheDrawingHandAndLetsGoOnRelease()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            MeshFilter filter = BowFilter;
            // A snapshot of the vertices at rest, taken before the draw starts.
            Vector3[] rest = filter.sharedMesh.vertices;
            Input.Press(KeyCode.Mouse0);
            Frames(70);
            // Seventy frames of holding fire reach a full draw of 1.
            Assert.Equal(1f, Animator.GetFloat("drawpercent"));

            // Each of the 13 rows holds two limb vertices and a string vertex; the tips are the first and last row.
            Vector3[] drawn = filter.sharedMesh.vertices;
            // Vertex 20 is 6×3+2, the string vertex of row 6, the middle of rows 0 to 12. Both
            // points are compared in world space.
            Vector3 pull = filter.transform.TransformPoint(drawn[20]) - filter.transform.TransformPoint(rest[20]);
            Vector3 toHand = Bone("RightHandMiddle1").position - filter.transform.TransformPoint(rest[20]);
            Assert.True(toHand.magnitude > 1f);
            // At full draw the middle of the string has moved 0.72 (0.6×1.2) and points within 1
            // degree of the drawing hand, which is more than a metre away.
            Assert.Equal(0.6f * 1.2f, pull.magnitude, 3);
            Assert.True(Vector3.Angle(pull, toHand) < 1f);
            // The 13 rows give 39 vertices. Index i%3 == 2 marks a string vertex, and 2 and 38 are
            // the tip rows, so this checks that the limbs and both string ends stay put.
            Assert.All(Enumerable.Range(0, rest.Length).Where(i => i % 3 != 2 || i == 2 || i == 38),
                i => Assert.Equal(rest[i], drawn[i]));

            Input.Release(KeyCode.Mouse0);
            Frames(1);
            // A single frame after release puts every vertex back exactly where it was at rest.
            Assert.Equal(rest, filter.sharedMesh.vertices);
        }

        [Fact]
        public void TheStringMeetsAHandWithinReachAndTheLogTellsOncePerBow()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            MeshFilter filter = BowFilter;
            // The local point (0, 0.1, 0) where this test expects row 7 of the string to sit.
            Vector3 rowSeven = filter.transform.TransformPoint(new Vector3(0f, 0.1f, 0f));
            Transform hand = Bone("RightHand");
            // The grip is the midpoint of the two middle-finger bones, measured from the hand.
            // Moving the hand by this offset puts that midpoint 0.3 to the side of and 0.2 behind
            // row seven.
            Vector3 grip = (Bone("RightHandMiddle1").position + Bone("RightHandMiddle2").position) * 0.5f - hand.position;
            hand.position = rowSeven + new Vector3(0.3f, 0f, -0.2f) - grip;
            Input.Press(KeyCode.Mouse0);
            Frames(10);
            Vector3 seven = filter.transform.TransformPoint(filter.sharedMesh.vertices[23]);
            // Vertex 23 is 7×3+2, the row 7 string vertex. It lands within a millimetre of the
            // grip, because a hand this close is met fully.
            Assert.True(Vector3.Distance(rowSeven + new Vector3(0.3f, 0f, -0.2f), seven) < 0.001f);

            Input.Release(KeyCode.Mouse0);
            Frames(1);
            // Equipping the same bow again and drawing once more still leaves a single log line,
            // so the message is written once per bow.
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.Mouse0);
            Frames(10);
            Assert.Equal(new[] { "[Info   :VelraVia] Bow string attach: bow 17 string vertices." },
                Log.Where(l => l.Contains("Bow string")));
        }

        [Fact]
        public void ABowMeshWithoutAStringIsLeftAlone()
        {
            Start();
            // The bits of c pick each corner: bit 0 gives x, bit 1 gives y scaled by 1.2, bit 2
            // gives z scaled by 0.05. For example c = 6 gives (0, 1.2, 0.05).
            var corners = Enumerable.Range(0, 8).Select(c => new Vector3(c & 1, (c >> 1 & 1) * 1.2f, (c >> 2) * 0.05f));
            var plank = new Mesh { name = "plank", vertices = corners.ToArray() };
            // The mesh is swapped on the drop prefab before equipping, and the equipped item then
            // carries the plank, as the next check shows.
            GameScene.Bow.m_dropPrefab.transform.Find("attach").GetComponent<MeshFilter>().sharedMesh = plank;
            GameScene.Equip(GameScene.Bow);
            Input.Press(KeyCode.Mouse0);
            Frames(30);
            // The plank is neither replaced nor edited, and only the line about the missing string
            // is logged.
            Assert.Same(plank, BowFilter.sharedMesh);
            Assert.Equal(corners, plank.vertices);
            Assert.Equal(new[] { "[Info   :VelraVia] Bow string attach: plank has no straight string between its tips." },
                Log.Where(l => l.Contains("Bow string")));
        }

        [Fact]
        public void StringPullOffOrACrossbowMovesNothing()
        {
            Start();
            Plugin.BowStringPull.Value = false;
            GameScene.Equip(GameScene.Bow);
            Mesh bow = BowFilter.sharedMesh;
            Vector3[] rest = bow.vertices;
            Input.Press(KeyCode.Mouse0);
            Frames(30);
            // With the pull turned off, the bow keeps the same mesh object and the same vertices
            // through a full draw.
            Assert.Same(bow, BowFilter.sharedMesh);
            Assert.Equal(rest, bow.vertices);

            Input.Release(KeyCode.Mouse0);
            Plugin.BowStringPull.Value = true;
            GameScene.Equip(GameScene.Crossbow);
            // Single also checks that exactly one mesh filter hangs under the right hand.
            MeshFilter crossbow = Bone("RightHand").GetComponentsInChildren<MeshFilter>().Single();
            Mesh mesh = crossbow.sharedMesh;
            // The draw parameter is forced to 1, so the crossbow is checked at a full draw value
            // without any key being held.
            Animator.SetFloat("drawpercent", 1f);
            Frames(10);
            Assert.Same(mesh, crossbow.sharedMesh);
            Assert.DoesNotContain(Log, l => l.Contains("Bow string"));
        }

        [Fact]
        public void WithACrossbowTheCharacterFacesTheCameraWhileWalkingSideways()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Input.Press(KeyCode.D);
            Frames(30);
            // Moving to the right by more than a metre while the yaw stays 0 means the character
            // strafes and keeps facing the camera.
            Assert.True(Player.transform.position.x > 1f);
            Assert.Equal(0f, Player.transform.eulerAngles.y, 2);

            Plugin.CrossbowStrafing.Value = false;
            Frames(5);
            // Five frames after strafing is turned off, the character has turned to face its
            // movement at 90 degrees.
            Assert.Equal(90f, Player.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void CrossbowFacingStopsWhileSwimmingRidingAttachedBuildingOrDead()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            // Each condition below is set on its own and then cleared, so every false result comes
            // from that one condition.
            Assert.True(Player.AlwaysRotateCamera());
            Player.m_doodadController = new GameObject("saddle").AddComponent<Sadle>();
            Assert.False(Player.AlwaysRotateCamera());
            Player.m_doodadController = null;
            Player.m_attached = true;
            Assert.False(Player.AlwaysRotateCamera());
            Player.m_attached = false;
            Player.m_placeMode = true;
            Assert.False(Player.AlwaysRotateCamera());
            Player.m_placeMode = false;
            Player.m_health = 0f;
            Assert.False(Player.AlwaysRotateCamera());
            Player.m_health = 100f;
            // Water two units up, and three frames for the player to start swimming.
            Floating.s_waterLevel = 2f;
            Frames(3);
            Assert.True(Player.IsSwimming());
            Assert.False(Player.AlwaysRotateCamera());
        }

        [Fact]
        public void WalkingSidewaysWithACrossbowLaysTheCopysLegsAndHipsOntoThePlayer()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Input.Press(KeyCode.D);
            // Forty steps give the blend time to reach its full amount, so the next step returns
            // the copy's whole 40 degrees.
            for (int i = 0; i < 40; i++) Step();
            Assert.Equal(40f, Step(), 2);
            Animator copy = Copy.GetComponent<Animator>();
            Assert.True(copy.GetBool("blocking"));
            // The copy animates as if blocking, with the player's own sideways speed.
            Assert.Equal(Animator.GetFloat("sideway_speed"), copy.GetFloat("sideway_speed"));

            // The copy's hips too, with the spine held where it was.
            AimPitch.Find(Copy.transform, "Hips").localRotation = Quaternion.Euler(0f, 15f, 0f);
            Step();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 15f, 0f), Bone("Hips").rotation) < 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.identity, Bone("Spine").rotation) < 0.1f);

            // While the copy's walk steps, the footstep check reads the copy; some time after, the player's again.
            FootStep feet = Player.GetComponent<FootStep>();
            // While the copy's footstep curve is up, the footstep check reads the copy's animator.
            // Forty frames after it falls to 0, it reads the player's again.
            copy.SetFloat("footstep", 1f);
            Frames(1);
            Assert.Same(copy, feet.m_lastRead);
            copy.SetFloat("footstep", 0f);
            Frames(40);
            Assert.Same(Animator, feet.m_lastRead);
        }

        [Fact]
        public void TheStrafeStepsFollowHowSidewaysTheWalkIsEasingIn()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Input.Press(KeyCode.W);
            // Walking straight forward never takes anything from the copy.
            for (int i = 0; i < 20; i++) Assert.Equal(0f, Step());

            // Half a stick to the side walks 26.6 degrees off forward: smoothly 0.33 of the way from 15 to 45.
            for (int i = 0; i < 8; i++) Step(0.5f);
            // After nine steps the angle is between 40 and 75 percent of the target, which shows
            // the blend eases in. The target 13.25 is 0.33125 × 40.
            Assert.InRange(Step(0.5f), 0.4f * 13.25f, 0.75f * 13.25f);
            for (int i = 0; i < 40; i++) Step(0.5f);
            Assert.Equal(13.25f, Step(0.5f), 1);

            Input.Release(KeyCode.W);
            Input.Press(KeyCode.S);
            for (int i = 0; i < 40; i++) Step();
            // Walking straight back counts as fully sideways and takes the copy's whole 40
            // degrees.
            Assert.Equal(40f, Step(), 1);
        }

        [Fact]
        public void StrafeStepsOffMakeNoCopy()
        {
            Start();
            // With strafe steps off, no copy object is made and the footstep check keeps reading
            // the player's animator.
            Plugin.CrossbowStrafeSteps.Value = false;
            GameScene.Equip(GameScene.Crossbow);
            Input.Press(KeyCode.D);
            Frames(30);
            Assert.Null(GameObject.Find("VelraVia Strafe Steps"));
            Assert.Same(Animator, Player.GetComponent<FootStep>().m_lastRead);
        }
    }
}
