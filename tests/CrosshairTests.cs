/*
 * Runs the plugin's crosshair on a 1920×1080 screen, so the centre is at (960, 540), and checks
 * the GUI draw calls each frame. The properties sort those calls: Filled keeps calls with a bright
 * red channel, which drops the black outline pass, Bars keeps unrotated pieces drawn from
 * 1-px-wide textures, and Ticks keeps rotated pieces, which are the hit markers. Hit sends damage
 * to a target, and Enemy builds a target with an AI, for the hit-marker and kill checks.
 * FirstPerson is the usual starting point, and the frame counts measure how long things take to
 * fade and when they appear.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VelraVia.Tests
{
    public class CrosshairTests : GameTest
    {
        /// <summary>
        /// Colours of the default fill pass and outline pass.
        /// </summary>
        private static readonly Color Fill = new Color(1f, 1f, 1f, 0.9f);
        private static readonly Color Edge = new Color(0f, 0f, 0f, 0.72f);

        /// <summary>The plugin started, the crossbow in hand, first person on and settled.</summary>
        private void FirstPerson()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Tap(KeyCode.V);
            Frames(30);
        }

        private static Behaviour GameCrosshair => GameScene.Hud.m_crosshair;
        private static DrawCall[] Drawn => GUI.Drawn.ToArray();
        /// <summary>
        /// Kills sort by red, so the red kill ticks count as Filled too.
        /// </summary>
        private static DrawCall[] Filled => GUI.Drawn.Where(d => d.color.r > 0.5f).ToArray();
        private static DrawCall[] Bars => Filled.Where(d => d.texture.width == 1 && d.angle == 0f).ToArray();
        private static DrawCall[] Ticks => Filled.Where(d => Mathf.Abs(d.angle) > 1f).ToArray();

        /// <summary>How far the right bar's inner end sits beyond 'Gap' (5 px).</summary>
        private static float Spread => Bars.Single(d => d.center.x > 961f).rect.x - 965f;

        /// <summary>
        /// Colours are compared by their printed form, not by exact float equality.
        /// </summary>
        private static void Same(Color expected, Color actual) => Assert.Equal(expected.ToString(), actual.ToString());

        private static Character Enemy(bool alerted = false)
        {
            // The AI is added alongside the Character so GetBaseAI can set whether the enemy is
            // alerted.
            var enemy = new GameObject("Greyling", typeof(BaseAI), typeof(Character)).GetComponent<Character>();
            enemy.GetBaseAI().m_alerted = alerted;
            return enemy;
        }

        /// <summary>
        /// The attacker defaults to the local player, so a hit counts as the player's unless
        /// another id is passed.
        /// </summary>
        private static void Hit(Character target, float damage = 10f, float backstab = 1f, ZDOID? attacker = null) =>
            target.Damage(new HitData { m_attacker = attacker ?? Player.GetZDOID(), m_damage = damage, m_backstabBonus = backstab });

        [Fact]
        public void FirstPersonDrawsCrossDotInPlaceOfTheGameCrosshair()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Frames(10);
            // In third person with the default setting, nothing is drawn and the game's own
            // crosshair stays on.
            Assert.Empty(Drawn);
            Assert.True(GameCrosshair.enabled);

            Tap(KeyCode.V);
            Frames(30);
            Assert.False(GameCrosshair.enabled);
            Assert.False(GameScene.Hud.m_crosshairBow.enabled);
            DrawCall[] drawn = Drawn;
            // Ten calls: five outline pieces in Edge, then the same five pieces in Fill.
            Assert.Equal(10, drawn.Length);
            Assert.All(drawn.Take(5), d => Same(Edge, d.color));
            Assert.All(drawn.Skip(5), d => Same(Fill, d.color));
            // Right, left, down, up: 7 long, 2 thick, from 5 px off the centre; then the 3 px dot on it.
            Assert.Equal(new[] { "965 539 7 2", "948 539 7 2", "959 545 2 7", "959 528 2 7" },
                drawn.Skip(5).Take(4).Select(d => $"{d.rect.x} {d.rect.y} {d.rect.width} {d.rect.height}"));
            // Right bar x 965 = 960 + 5, left bar 948 = 960 − 5 − 7, down bar y 545, up bar 528 =
            // 540 − 5 − 7. The dot is drawn centred.
            Assert.Equal(new Vector2(960f, 540f), drawn[9].center);
            // Pixel 3×7+3 is the centre of the 7-pixel dot texture, which must be fully opaque
            // white.
            Assert.Equal(new Color32(255, 255, 255, 255), ((Texture2D)drawn[9].texture).GetPixels32()[3 * 7 + 3]);
            // The outline pass grows each piece by 'Outline thickness' on every side.
            Assert.Equal(new Rect(964f, 538f, 9f, 4f).ToString(), drawn[0].rect.ToString());
            Assert.Equal(drawn[9].texture.width + 2, drawn[4].texture.width);

            // Leaving first person stops the drawing and turns both of the game's crosshairs back
            // on.
            Tap(KeyCode.V);
            Frames(10);
            Assert.Empty(Drawn);
            Assert.True(GameCrosshair.enabled);
            Assert.True(GameScene.Hud.m_crosshairBow.enabled);
        }

        [Fact]
        public void HitsFlashWhiteTicksAndAKillRedOnes()
        {
            FirstPerson();
            Character enemy = Enemy();
            // A crossbow shot at an enemy 12 m ahead under the crosshair.
            Transform camera = GameScene.Camera.transform;
            // On the player's layer, centred on the camera's line and with a collider, so the
            // crossbow bolt can strike it.
            enemy.gameObject.layer = Player.gameObject.layer;
            enemy.transform.position = camera.position + camera.forward * 12f;
            enemy.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 2.4f, 1f);
            Tap(KeyCode.Mouse0);
            // Frames run until the ticks appear, for at most 30.
            for (int i = 0; i < 30 && !Ticks.Any(); i++) Frames(1);
            Assert.Equal(40f, enemy.GetHealth());
            // Four ticks at the diagonals, 8 px long, with full green.
            Assert.Equal(new[] { 45f, 135f, -135f, -45f }, Ticks.Select(d => Mathf.Round(d.angle)));
            Assert.All(Ticks, d => Assert.Equal(8f, d.rect.width, 3));
            Assert.All(Ticks, d => Assert.Equal(1f, d.color.g));
            Frames(15);
            // A hit's ticks are still there 15 frames later and gone two frames after that.
            Assert.Equal(4, Ticks.Length);
            Frames(2);
            Assert.Empty(Ticks);

            Hit(enemy, 100f);
            Frames(1);
            Assert.True(enemy.IsDead());
            // A kill turns the ticks red and 10 px long. They last 26 frames and are gone three
            // frames later, longer than a hit's.
            Assert.All(Ticks, d => Same(new Color(1f, 0.25f, 0.2f, 1f), d.color));
            Assert.All(Ticks, d => Assert.Equal(10f, d.rect.width, 3));
            Frames(26);
            Assert.Equal(4, Ticks.Length);
            Frames(3);
            Assert.Empty(Ticks);
        }

        [Fact]
        public void CustomCrosshairFirstPersonEverywhereOrOff()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            // Everywhere draws in third person too, in place of the game's crosshair. Off draws
            // nothing even in first person.
            Plugin.XhUse.Value = CrosshairUse.Everywhere;
            Frames(10);
            Assert.False(FpsCamera.Active);
            Assert.Equal(10, Drawn.Length);
            Assert.False(GameCrosshair.enabled);

            Tap(KeyCode.V);
            Plugin.XhUse.Value = CrosshairUse.Off;
            Frames(30);
            Assert.True(FpsCamera.Active);
            Assert.Empty(Drawn);
            Assert.True(GameCrosshair.enabled);
        }

        [Fact]
        public void NothingIsDrawnWhileTheGameHidesItsCrosshairAWindowIsOpenOrThePlayerIsDead()
        {
            FirstPerson();
            // Each blocking state is turned on and off in turn. Drawing stops while it is on and
            // comes back the next frame.
            GameScene.Hud.m_userHidden = true;
            Frames(1);
            Assert.Empty(Drawn);
            GameScene.Hud.m_userHidden = false;
            foreach (System.Action<bool> open in new System.Action<bool>[]
                     { v => InventoryGui.s_visible = v, v => Minimap.s_open = v, v => Menu.s_visible = v })
            {
                open(true);
                Frames(1);
                Assert.Empty(Drawn);
                open(false);
                Frames(1);
                Assert.NotEmpty(Drawn);
            }
            Player.m_health = 0f;
            Frames(1);
            Assert.Empty(Drawn);
        }

        [Fact]
        public void AimingCrossfadesToTheAimStyle()
        {
            FirstPerson();
            Input.Press(KeyCode.Mouse1);
            Frames(5);
            float aim = TpsCamera.AimBlend;
            // Part way through aiming, the bars fade by the blend. The two 7-pixel dot textures
            // share the 0.9 opacity between them, so hip and aim styles crossfade.
            Assert.InRange(aim, 0.05f, 0.95f);
            Assert.All(Bars, d => Assert.Equal(0.9f * (1f - aim), d.color.a, 3));
            Assert.Equal(2, Filled.Count(d => d.texture.width == 7));
            Assert.Equal(0.9f, Filled.Where(d => d.texture.width == 7).Sum(d => d.color.a), 3);

            Frames(60);
            Assert.Equal(1f, TpsCamera.AimBlend, 2);
            // Once fully aimed, only the aim style's outline (9 wide) and fill (7 wide) are drawn.
            Assert.Equal(new[] { 9, 7 }, Drawn.Select(d => d.texture.width));
        }

        [Fact]
        public void EachStyleDrawsItsOwnShapesInColorAndOpacity()
        {
            FirstPerson();
            Plugin.XhOutline.Value = false;
            Plugin.XhColor.Value = Color.red;
            Plugin.XhOpacity.Value = 0.5f;
            // Describes each piece as its offset from the centre, then either its texture width or
            // its rect size, then any angle, so every style compares as one string.
            string Shapes(CrosshairStyle style)
            {
                Plugin.XhStyle.Value = style;
                Frames(1);
                Assert.All(Drawn, d => Same(new Color(1f, 0f, 0f, 0.5f), d.color));
                return string.Join(" ", Drawn.Select(d => $"{d.center.x - 960f:0.#},{d.center.y - 540f:0.#}" +
                    (d.texture.width > 1 ? $"/tex{d.texture.width}" : $"/{d.rect.width:0.#}x{d.rect.height:0.#}") +
                    (d.angle != 0f ? $"@{d.angle:0}" : "")));
            }

            Assert.Equal("0,0/tex7", Shapes(CrosshairStyle.Dot));
            Assert.Equal("8.5,0/7x2 -8.5,0/7x2 0,8.5/2x7 0,-8.5/2x7", Shapes(CrosshairStyle.Cross));
            // The 28-pixel circle texture is clear at its centre pixel and opaque 10 pixels to the
            // right, so it is a ring rather than a disc.
            Assert.Equal("0,0/tex28", Shapes(CrosshairStyle.Circle));
            var ring = (Texture2D)Drawn[0].texture;
            Assert.Equal(0, ring.GetPixels32()[14 * 28 + 14].a);
            Assert.Equal(255, ring.GetPixels32()[14 * 28 + 14 + 10].a);
            Assert.Equal("3.2,3.2/9.1x2@45 -3.2,3.2/9.1x2@135", Shapes(CrosshairStyle.Chevron));
            // The T shape is the cross without its upward bar.
            Assert.Equal("8.5,0/7x2 -8.5,0/7x2 0,8.5/2x7", Shapes(CrosshairStyle.TShape));
            Assert.Equal("-6,0/2x14 6,0/2x14 -3.9,-6/4.2x2 -3.9,6/4.2x2 3.9,-6/4.2x2 3.9,6/4.2x2",
                Shapes(CrosshairStyle.Brackets));
            Assert.Equal("", Shapes(CrosshairStyle.None));
        }

        [Fact]
        public void MovingAndJumpingSpreadTheBarsAimingDrawsThemInAndOffTheyStay()
        {
            FirstPerson();
            // Standing still gives no spread.
            Assert.Equal(0f, Spread, 3);
            Input.Press(KeyCode.W);
            Frames(60);
            // 4 of 7 units a second is 4/7 of the full 5 px.
            Assert.Equal(5f * 4f / 7f, Spread, 2);
            Plugin.XhSpread.Value = 2f;
            Frames(60);
            // A spread setting of 2 doubles the spread to about 5.71.
            Assert.Equal(10f * 4f / 7f, Spread, 2);

            Plugin.XhAimStyle.Value = CrosshairStyle.Cross;
            Input.Press(KeyCode.Mouse1);
            Frames(90);
            float speed = Player.GetVelocity().magnitude / 7f;
            // While aiming, only a quarter of the doubled 10 px spread applies, scaled by the
            // speed fraction.
            Assert.Equal(0.25f * 10f * speed, Spread, 2);
            Input.Release(KeyCode.Mouse1);
            Frames(60);

            Tap(KeyCode.Space);
            Frames(12);
            Assert.False(Player.IsOnGround());
            // In the air the spread passes 17.7, twice the walking 2.86 plus 6.
            Assert.True(Spread > 2f * (5f * 4f / 7f + 6f), "airborne adds 8: " + Spread);

            Plugin.XhDynamic.Value = false;
            Frames(60);
            // Turning dynamic spread off brings the bars back to 0.
            Assert.Equal(0f, Spread, 2);
        }

        [Fact]
        public void SprintingSpreadsTheBarsAndHidesThemButNotTheHitMarker()
        {
            FirstPerson();
            Input.Press(KeyCode.W);
            Input.Press(KeyCode.LeftShift);
            Frames(60);
            // At a full sprint the crosshair is hidden, but a hit's four ticks still appear and
            // are the only filled pieces.
            Assert.Equal(1f, FpsCamera.Sprint, 2);
            Assert.Empty(Drawn);
            Hit(Enemy());
            Frames(1);
            Assert.Equal(4, Ticks.Length);
            Assert.Equal(Ticks.Length, Filled.Length);

            Plugin.XhHideSprint.Value = false;
            Frames(60);
            // When not hidden, a sprint spreads the bars 9 px.
            Assert.Equal(10, Drawn.Length);
            // Full speed 5 and sprint 4.
            Assert.Equal(9f, Spread, 2);
        }

        [Fact]
        public void DrawingABowClosesARingFrom24To9CircleRadii()
        {
            Start();
            GameScene.Equip(GameScene.Bow);
            Plugin.XhUse.Value = CrosshairUse.Everywhere;
            Plugin.XhCircle.Value = 10f;
            Frames(10);
            Input.Press(KeyCode.Mouse0);
            Frames(1);
            // Runs a frame and returns how far the drawn ring's radius is from 24 − 15 × draw. For
            // example, a half draw expects 16.5.
            float Ring()
            {
                Frames(1);
                Assert.False(GameScene.Hud.m_crosshairBow.enabled);
                Texture ring = Filled.OrderBy(d => d.texture.width).Last().texture;
                // Less the padding and half the ring's 1.5 px; the size is kept in half pixels.
                return Mathf.Abs((ring.width - 4) / 2f - 0.75f - (24f - 15f * Player.GetAttackDrawPercentage()));
            }

            // The ring follows the draw within half a pixel at the start, half way and at full
            // draw, going from 24 to 9.
            Assert.InRange(Ring(), 0f, 0.5f);
            Frames(28);
            Assert.InRange(Player.GetAttackDrawPercentage(), 0.4f, 0.6f);
            Assert.InRange(Ring(), 0f, 0.5f);
            Frames(60);
            Assert.Equal(1f, Player.GetAttackDrawPercentage());
            Assert.InRange(Ring(), 0f, 0.5f);
            Input.Release(KeyCode.Mouse0);
            Frames(1);
            // After release no filled texture is 20 px or wider, so the ring is gone.
            Assert.All(Filled, d => Assert.True(d.texture.width < 20));
        }

        [Fact]
        public void ScaleWithResolutionDoublesTheSizesOnA2160LineScreen()
        {
            FirstPerson();
            Screen.width = 3840;
            Screen.height = 2160;
            try
            {
                Frames(1);
                // At 2160 lines everything is doubled: the right bar starts at 1920 + 10 and
                // measures 14×4, and the dot texture is 10 wide.
                Assert.Equal(new Rect(1930f, 1078f, 14f, 4f).ToString(), Bars[0].rect.ToString());
                Assert.Equal(10, Filled.Last().texture.width);
                Plugin.XhScale.Value = false;
                Frames(1);
                // With scaling off, the bar is back to the unscaled 7×2 at 1925.
                Assert.Equal(new Rect(1925f, 1079f, 7f, 2f).ToString(), Bars[0].rect.ToString());
            }
            finally
            {
                // Restored in finally so later tests keep 1920×1080 even if an assertion fails.
                Screen.width = 1920;
                Screen.height = 1080;
            }
        }

        [Fact]
        public void BackstabTicksAreLargerOnlyOnAnUnalertedEnemy()
        {
            FirstPerson();
            Hit(Enemy(), backstab: 3f);
            Frames(1);
            // A backstab on an unalerted enemy makes the ticks 9.2 long instead of 8.
            Assert.All(Ticks, d => Assert.Equal(9.2f, d.rect.width, 3));
            // The 30 frames let the first ticks run out before the second hit.
            Frames(30);
            Hit(Enemy(alerted: true), backstab: 3f);
            Frames(1);
            // An alerted enemy gets normal 8 px ticks despite the same backstab bonus.
            Assert.All(Ticks, d => Assert.Equal(8f, d.rect.width, 3));
        }

        [Fact]
        public void AKillCountsOnlyWithinSixTenthsOfASecondOfTheLastHit()
        {
            FirstPerson();
            ZDOID other = ZDOID.Next();
            Character late = Enemy();
            Hit(late);
            // Forty frames is about 0.67 s, past the 0.6 s window, so a kill by someone else shows
            // nothing.
            Frames(40);
            Hit(late, 100f, attacker: other);
            Frames(1);
            Assert.True(late.IsDead());
            Assert.Empty(Ticks);

            Character soon = Enemy();
            Hit(soon);
            // Thirty frames is 0.5 s, inside the window, so another's kill still shows the
            // player's kill ticks.
            Frames(30);
            Hit(soon, 100f, attacker: other);
            Frames(1);
            Assert.All(Ticks, d => Same(Plugin.XhKillColor.Value, d.color));
            Assert.Equal(4, Ticks.Length);
        }

        [Fact]
        public void HitsByOthersOnThePlayerOnTheDeadUnreplacedOrWithMarkersOffDrawNothing()
        {
            FirstPerson();
            // A hit by another attacker, a hit on the player, and a hit on a target already at
            // zero health all draw no ticks.
            Hit(Enemy(), attacker: ZDOID.Next());
            Hit(Player, 2f);
            Character dead = Enemy();
            dead.m_health = 0f;
            Hit(dead);
            Frames(1);
            Assert.Equal(98f, Player.GetHealth());
            Assert.Empty(Ticks);

            Plugin.XhHitMarker.Value = false;
            Hit(Enemy());
            Frames(1);
            // With markers off, the crosshair's ten pieces are still drawn, but no ticks.
            Assert.Equal(10, Drawn.Length);
            Assert.Empty(Ticks);
            Plugin.XhHitMarker.Value = true;

            // After leaving first person, with the default setting, nothing is drawn even when a
            // hit lands.
            Tap(KeyCode.V);
            Frames(30);
            Hit(Enemy());
            Frames(1);
            Assert.Empty(Drawn);
        }

        [Fact]
        public void ChangingAnySettingDestroysTheRingTexturesAndMakesThemAnew()
        {
            FirstPerson();
            Texture dot = Drawn.Last().texture;
            Frames(1);
            // The dot texture is reused from frame to frame.
            Assert.Same(dot, Drawn.Last().texture);
            // Changing any setting, even a camera one, destroys the texture at once, and Unity's
            // equality check then reports it as null.
            Plugin.ZoomSpeed.Value += 1f;
            Assert.True(dot == null);
            Frames(1);
            Assert.NotSame(dot, Drawn.Last().texture);
            // The next frame builds a new 7-pixel dot texture.
            Assert.Equal(7, Drawn.Last().texture.width);
        }
    }
}
