/*
 * Draws a replacement crosshair with IMGUI. A Harmony postfix on Hud.UpdateCrosshair decides on
 * each HUD update whether to replace the vanilla crosshair. When replacing, it disables the
 * vanilla image components and records the bow draw. Tick smooths the movement spread, the recoil
 * kick and a sprint fade from the local player's state. Draw paints, during repaint, the hip and
 * aim styles crossfaded by the aim blend, then a bow-draw ring and fading hit or kill ticks. All
 * of these share static fields, so Draw relies on the postfix having set _replacing and
 * _vanillaShown, and ring and disc textures are cached by size until MarkDirty frees them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VelraVia
{
    // Replaces the in-game crosshair with one drawn in IMGUI, gives the vanilla one back when not replacing,
    // and gets out of the way where a UI wants the pointer.
    internal static class Crosshair
    {
        /// <summary>
        /// A 1x1 white texture, made lazily by EnsureWhite, which Bar stretches and tints into
        /// every rectangle.
        /// </summary>
        private static Texture2D _white;
        /// <summary>
        /// Ring and disc textures, keyed by RingTexture's packed inner and outer half-pixel counts.
        /// </summary>
        private static readonly Dictionary<long, Texture2D> Rings = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Set only when this class disabled the vanilla images, so they are re-enabled once, and
        /// only if it was this class that turned them off.
        /// </summary>
        private static bool _hidVanilla;
        /// <summary>
        /// Tracks whether the vanilla crosshair's GameObject is active; when the game hides that
        /// object, Draw draws nothing either.
        /// </summary>
        private static bool _vanillaShown;
        private static bool _replacing;
        private static float _bowDraw;
        /// <summary>
        /// Smoothed spread before screen scaling; _spreadVel is the velocity state that SmoothDamp
        /// carries between frames.
        /// </summary>
        private static float _spread;
        private static float _spreadVel;
        /// <summary>
        /// Recoil added by Kick and drained by Tick at 28 per second.
        /// </summary>
        private static float _kick;
        private static float _sprint;
        private static float _sprintVel;
        private static bool _hitCrit;
        /// <summary>
        /// Starting 10 seconds back puts a marker's age well past its lifetime, so none shows at
        /// startup.
        /// </summary>
        private static float _hitTime = -10f;
        private static float _killTime = -10f;

        internal static void Apply(Harmony harmony)
        {
            // Registered as a postfix only (the prefix slot is null), so the vanilla update runs
            // first and this then overrides it.
            Plugin.PatchMethod(harmony, typeof(Hud), "UpdateCrosshair", typeof(Crosshair),
                null, nameof(AfterUpdateCrosshair), Priority.Normal);
        }

        /// <summary>
        /// Destroys every cached ring texture and empties the cache; RingTexture also calls this
        /// once the cache grows past 96 entries.
        /// </summary>
        internal static void MarkDirty()
        {
            foreach (Texture2D t in Rings.Values) {
                if (t != null) { UnityEngine.Object.Destroy(t); }
            }
            Rings.Clear();
        }

        private static bool Replace()
        {
            if (!Plugin.Enabled.Value) { return false; }
            CrosshairUse use = Plugin.XhUse.Value;
            // Everywhere always replaces; FirstPerson replaces only while the first-person camera
            // is active; a disabled plugin never replaces.
            return use == CrosshairUse.Everywhere || (use == CrosshairUse.FirstPerson && FpsCamera.Active);
        }

        private static void AfterUpdateCrosshair(Hud __instance, float bowDrawPercentage)
        {
            if (__instance.m_crosshair == null) { return; }
            _replacing = Replace();
            // Disabling the image components leaves the GameObject active, so this keeps
            // reflecting the game's own show and hide.
            _vanillaShown = __instance.m_crosshair.gameObject.activeInHierarchy;
            _bowDraw = bowDrawPercentage;
            if (_replacing) {
                __instance.m_crosshair.enabled = false; // keep the vanilla bits coming - pickup prompts and the like lean on them
                if (__instance.m_crosshairBow != null) { __instance.m_crosshairBow.enabled = false; }
                _hidVanilla = true;
            } else if (_hidVanilla) {
                __instance.m_crosshair.enabled = true;
                if (__instance.m_crosshairBow != null) { __instance.m_crosshairBow.enabled = true; }
                _hidVanilla = false;
            }
        }

        internal static void OnHit(bool crit)
        {
            _hitTime = Time.unscaledTime;
            _hitCrit = crit;
        }

        internal static void OnKill() { _killTime = Time.unscaledTime; }
        /// <summary>
        /// Each call adds 9, capped at 18, so two quick kicks reach the maximum: 0, then 9, then
        /// 18.
        /// </summary>
        internal static void Kick() { _kick = Mathf.Min(_kick + 9f, 18f); }

        internal static void Tick(float dt)
        {
            Player player = Player.m_localPlayer;
            float target = 0f;
            float runTarget = 0f;
            if (player != null) {
                Vector3 vel = player.GetVelocity();
                vel.y = 0f;
                // Horizontal speed is normalised against 7 m/s, so 3.5 m/s gives 0.5 and anything
                // from 7 up gives 1.
                float speed = Mathf.Clamp01(vel.magnitude / 7f);
                float sprint = FpsCamera.Active ? FpsCamera.Sprint
                    : player.IsRunning() && speed > 0.4f ? 1f : 0f;
                // Example: at 3.5 m/s on the ground without sprinting the target is 2.5; being
                // airborne adds 8, and a full sprint adds 4.
                target = speed * 5f + (player.IsOnGround() ? 0f : 8f) + sprint * 4f;
                target *= 1f - 0.75f * TpsCamera.AimBlend; // aiming steadies the spread
                // The sprint fade applies only when XhHideSprint is on and weakens with the aim
                // blend, so aiming during a sprint keeps the glyphs.
                runTarget = Plugin.XhHideSprint.Value ? sprint * (1f - TpsCamera.AimBlend) : 0f;
            }
            _kick = Mathf.MoveTowards(_kick, 0f, dt * 28f); // snappier than the spread relax, so it reads as a hit-back
            // With dynamic spread off, the target and kick are zeroed, so the spread eases back to
            // zero through SmoothDamp instead of snapping.
            if (!Plugin.XhDynamic.Value) { target = 0f; _kick = 0f; }
            // The raw target is scaled by XhSpread and eased over about 0.12 s; the dt floor keeps
            // SmoothDamp from dividing by a zero frame time.
            _spread = Mathf.SmoothDamp(_spread, (target + _kick) * Plugin.XhSpread.Value, ref _spreadVel, 0.12f,
                float.PositiveInfinity, Mathf.Max(0.0001f, dt));
            _sprint = Mathf.SmoothDamp(_sprint, runTarget, ref _sprintVel, 0.15f,
                float.PositiveInfinity, Mathf.Max(0.0001f, dt));
        }

        internal static void Draw()
        {
            // Only Repaint events draw, so layout and input passes of OnGUI add no second copy.
            if (Event.current == null || Event.current.type != EventType.Repaint) { return; }
            // Draws nothing unless this class is replacing and the vanilla crosshair object is
            // currently shown.
            if (!_replacing || !_vanillaShown) { return; }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()) { return; }
            EnsureWhite();

            // With XhScale on, sizes follow screen height against 1080: 1440 gives 1.333, and
            // anything under 540 stays at 0.5.
            float unit = Plugin.XhScale.Value ? Mathf.Max(0.5f, Screen.height / 1080f) : 1f;
            // The center is floored to a whole pixel.
            Vector2 center = new Vector2(Mathf.Floor(Screen.width * 0.5f), Mathf.Floor(Screen.height * 0.5f));
            // Sprint clears the glyphs only - the ADS blend stays readable - and never the hit feedback.
            float baseAlpha = Mathf.Clamp01(Plugin.XhOpacity.Value) * (1f - _sprint);
            float aimB = Mathf.Clamp01(TpsCamera.AimBlend);
            // Bar, Line and Ring change GUI.color and GUI.matrix, so both are saved here and
            // restored at the end.
            Color savedColor = GUI.color;
            Matrix4x4 savedMatrix = GUI.matrix;
            if (baseAlpha > 0.01f) {
                float spreadPx = _spread * unit;
                // Pass 0 draws the outline, enlarged by Grow and underneath, and pass 1 draws the
                // fill; pass 0 is skipped when the outline is off.
                for (int pass = 0; pass < 2; pass++) {
                    if (pass == 0 && !Plugin.XhOutline.Value) { continue; }
                    // The styles crossfade: at an aim blend of 0.25 the hip style draws at 0.75 of
                    // base alpha and the aim style at 0.25.
                    if (aimB < 0.999f) {
                        Shape(Plugin.XhStyle.Value, center, unit, spreadPx, baseAlpha * (1f - aimB), pass);
                    }
                    if (aimB > 0.001f) {
                        Shape(Plugin.XhAimStyle.Value, center, unit, spreadPx, baseAlpha * aimB, pass);
                    }
                    if (_bowDraw > 0.01f) {
                        // The ring shrinks from 2.4 to 0.9 times XhCircle as the draw goes from 0
                        // to 1; with XhCircle 10 at half draw the radius is lerp(24, 9, 0.5) =
                        // 16.5 px, times unit.
                        float draw = Mathf.Lerp(Plugin.XhCircle.Value * 2.4f, Plugin.XhCircle.Value * 0.9f, Mathf.Clamp01(_bowDraw)) * unit;
                        Ring(center, draw, Mathf.Max(1f, Plugin.XhThickness.Value * 0.75f) * unit, Paint(pass, baseAlpha * 0.6f), Grow(pass, unit));
                    }
                }
            }
            // Markers sit outside the baseAlpha check, so the sprint fade never hides hit
            // feedback.
            Markers(center, unit);
            GUI.matrix = savedMatrix;
            GUI.color = savedColor;
        }

        /// <summary>
        /// The outline pass enlarges every shape by the outline thickness on each side; the fill
        /// pass adds nothing.
        /// </summary>
        private static float Grow(int pass, float unit)
        {
            return pass == 0 ? Mathf.Max(0f, Plugin.XhOutlineThickness.Value) * unit : 0f;
        }

        private static Color Paint(int pass, float alpha)
        {
            Color c = pass == 0 ? Plugin.XhOutlineColor.Value : Plugin.XhColor.Value;
            c.a *= alpha;
            return c;
        }

        private static void Shape(CrosshairStyle style, Vector2 c, float unit, float spread, float alpha, int pass)
        {
            if (style == CrosshairStyle.None || alpha <= 0.005f) { return; }
            Color color = Paint(pass, alpha);
            float extra = Grow(pass, unit);
            float size = Mathf.Max(1f, Plugin.XhSize.Value * unit);
            float thick = Mathf.Max(1f, Plugin.XhThickness.Value * unit);
            // Spread widens the cross gap and the circle radius, so the glyph opens up with
            // movement and kick.
            float gap = Mathf.Max(0f, Plugin.XhGap.Value * unit) + spread;
            float dotSize = Mathf.Max(1f, Plugin.XhDot.Value * unit);
            float circle = Mathf.Max(2f, Plugin.XhCircle.Value * unit) + spread;
            switch (style) {
                case CrosshairStyle.Dot:
                    Disc(c, dotSize, color, extra);
                    break;
                case CrosshairStyle.Cross:
                case CrosshairStyle.CrossDot:
                case CrosshairStyle.TShape: {
                    // Each arm is centered gap plus half its length from the middle, so its inner
                    // end sits exactly gap away; TShape leaves out the upper arm, since GUI y
                    // grows downward.
                    Bar(c.x + gap + size * 0.5f, c.y, size, thick, color, extra);
                    Bar(c.x - gap - size * 0.5f, c.y, size, thick, color, extra);
                    Bar(c.x, c.y + gap + size * 0.5f, thick, size, color, extra);
                    if (style != CrosshairStyle.TShape) { Bar(c.x, c.y - gap - size * 0.5f, thick, size, color, extra); }
                    if (style == CrosshairStyle.CrossDot) { Disc(c, dotSize, color, extra); }
                    break;
                }
                case CrosshairStyle.Circle:
                case CrosshairStyle.CircleDot:
                    Ring(c, circle, thick, color, extra);
                    if (style == CrosshairStyle.CircleDot) { Disc(c, dotSize, color, extra); }
                    break;
                case CrosshairStyle.Chevron:
                    // Two strokes that start at the center and are set 90 degrees apart.
                    Line(c, 45f, 0f, size * 1.3f, thick, color, extra);
                    Line(c, 135f, 0f, size * 1.3f, thick, color, extra);
                    break;
                case CrosshairStyle.Brackets: {
                    // Two vertical bars twice the size tall at plus and minus inner, each with top
                    // and bottom feet 0.6 size long that point inward, making a pair of brackets.
                    float inner = gap + thick * 0.5f;
                    float len = size * 0.6f;
                    Bar(c.x - inner, c.y, thick, size * 2f, color, extra);
                    Bar(c.x + inner, c.y, thick, size * 2f, color, extra);
                    Bar(c.x - inner + len * 0.5f, c.y - size + thick * 0.5f, len, thick, color, extra);
                    Bar(c.x - inner + len * 0.5f, c.y + size - thick * 0.5f, len, thick, color, extra);
                    Bar(c.x + inner - len * 0.5f, c.y - size + thick * 0.5f, len, thick, color, extra);
                    Bar(c.x + inner - len * 0.5f, c.y + size - thick * 0.5f, len, thick, color, extra);
                    break;
                }
            }
        }

        // Feedback ticks that spread outward and fade - on a hit or a kill. A kill's are larger and last longer.
        private static void Markers(Vector2 c, float unit)
        {
            if (!Plugin.XhHitMarker.Value || !_replacing) { return; }
            float now = Time.unscaledTime;
            float kill = now - _killTime;
            // A kill less than 0.45 s old takes precedence over any hit.
            bool killed = kill < 0.45f;
            float t = killed ? kill : now - _hitTime;
            float life = killed ? 0.45f : 0.28f;
            if (t < 0f || t > life) { return; }
            // Example: halfway through a hit's 0.28 s life, p is 0.5 and becomes 0.25 once
            // squared.
            float p = 1f - t / life;
            p *= p; // holds its size, then goes - no bubbling up
            float size = Mathf.Max(2f, Plugin.XhHitSize.Value * unit) * (killed ? 1.25f : _hitCrit ? 1.15f : 1f);
            // As p falls, the gap grows by up to 3 units, so the ticks drift outward while they
            // fade.
            float gap = Mathf.Max(3f, Plugin.XhGap.Value * unit) + (1f - p) * 3f * unit;
            float thick = Mathf.Max(1f, Plugin.XhThickness.Value * unit);
            Color color = killed ? Plugin.XhKillColor.Value : Plugin.XhHitColor.Value;
            color.a *= p;
            for (int pass = 0; pass < 2; pass++) {
                if (pass == 0 && !Plugin.XhOutline.Value) { continue; }
                Color col = color;
                float extra = 0f;
                if (pass == 0) {
                    // The outline pass uses the outline color with the same fade, not the hit or
                    // kill color.
                    col = Plugin.XhOutlineColor.Value;
                    col.a *= p;
                    extra = Grow(pass, unit);
                }
                for (int i = 0; i < 4; i++) {
                    // Four diagonal ticks at 45, 135, 225 and 315 degrees, each reaching from gap
                    // out to gap plus size.
                    Line(c, 45f + 90f * i, gap, gap + size, thick, col, extra);
                }
            }
        }

        // ---- Drawing primitives ----

        private static void EnsureWhite()
        {
            if (_white != null) { return; }
            _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
            // HideAndDontSave keeps the texture from being unloaded with a scene and from being
            // saved.
            _white.hideFlags = HideFlags.HideAndDontSave;
        }

        private static void Bar(float x, float y, float w, float h, Color color, float grow)
        {
            GUI.color = color;
            // Grow expands the rectangle by the same amount on all four sides, keeping it
            // centered.
            GUI.DrawTexture(new Rect(x - w * 0.5f - grow, y - h * 0.5f - grow,
                w + grow * 2f, h + grow * 2f), _white);
        }

        private static void Line(Vector2 c, float angle, float from, float to, float thick, Color color, float grow)
        {
            Matrix4x4 saved = GUI.matrix;
            // The GUI matrix is rotated about the center, the bar is drawn along the rotated x
            // axis from from to to, and the matrix is then restored so later drawing is unrotated.
            GUIUtility.RotateAroundPivot(angle, c);
            Bar(c.x + (from + to) * 0.5f, c.y, to - from, thick, color, grow);
            GUI.matrix = saved;
        }

        private static void Disc(Vector2 c, float diameter, Color color, float grow)
        {
            // A disc is a ring with an inner radius of zero, so it shares the cache and the
            // antialiasing.
            float radius = diameter * 0.5f + grow;
            Texture2D tex = RingTexture(0f, radius);
            GUI.color = color;
            float half = tex.width * 0.5f;
            GUI.DrawTexture(new Rect(c.x - half, c.y - half, tex.width, tex.height), tex);
        }

        private static void Ring(Vector2 c, float radius, float thick, Color color, float grow)
        {
            // A zero inner radius clamps a thick or outlined ring into a solid disc.
            float inner = Mathf.Max(0f, radius - thick * 0.5f - grow);
            float outer = radius + thick * 0.5f + grow;
            Texture2D tex = RingTexture(inner, outer);
            GUI.color = color;
            // The texture is padded past the outer radius, so centering it on c centers the ring.
            float half = tex.width * 0.5f;
            GUI.DrawTexture(new Rect(c.x - half, c.y - half, tex.width, tex.height), tex);
        }

        // Antialiased annulus, cached by size in half-pixel steps - smooth as a ring at any resolution,
        // and free on later frames since only new sizes get made.
        private static Texture2D RingTexture(float inner, float outer)
        {
            // Radii round to half pixels: an outer radius of 5.3 gives key 11 and is drawn at 5.5.
            int innerKey = Mathf.RoundToInt(inner * 2f);
            int outerKey = Mathf.Max(1, Mathf.RoundToInt(outer * 2f));
            // The outer key takes the low 20 bits and the inner key the bits above, so keys stay
            // distinct while the outer key is below 1048576.
            long key = innerKey * 1048576L + outerKey;
            Texture2D cached;
            if (Rings.TryGetValue(key, out cached) && cached != null) { return cached; }
            // Past 96 entries the whole cache is dropped before the new texture is added.
            if (Rings.Count > 96) { MarkDirty(); }

            inner = innerKey * 0.5f;
            outer = outerKey * 0.5f;
            // Side length is the outer diameter plus 4 px of margin for the antialiasing ramp;
            // outer 5.5 gives 15 px.
            int size = Mathf.CeilToInt(outer * 2f) + 4;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[size * size];
            float center = size * 0.5f;
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float dx = x + 0.5f - center;
                    float dy = y + 0.5f - center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Coverage is 1 within half a pixel inside the outer edge and 0 half a pixel
                    // beyond it, with a linear ramp between; the inner edge fades the same way in
                    // reverse.
                    float a = Mathf.Clamp01(outer - r + 0.5f);
                    if (inner > 0f) { a *= Mathf.Clamp01(r - inner + 0.5f); }
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            Rings[key] = tex;
            return tex;
        }
    }
}
