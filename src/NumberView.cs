/*
 * Draws floating numbers as pooled TextMeshPro texts on one screen-space overlay canvas that is
 * created lazily and kept across scene loads. Spawn turns a NumberSpec into a styled, activated
 * item appended to Live, evicting the oldest ones when the configured cap is reached. Layout must
 * run each frame: it hides or shows the canvas, restyles everything after MarkDirty, expires items
 * past their duration, and calls Place for each survivor to follow targets, detect kills, animate,
 * separate and color them. Released items go back to Pool with their GameObjects kept. After Fail,
 * Ensure refuses to build the canvas again, so nothing spawns until restart.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace TelneVia
{
    // The damage numbers are real UI text, drawn by TextMeshPro on a screen-space overlay canvas.
    internal static class NumberView
    {
        /// <summary>
        /// One reusable display: its GameObjects survive in Pool across spawns, while the motion
        /// fields below are reset by Spawn each time it is reused.
        /// </summary>
        private sealed class Item
        {
            public GameObject Root;
            public RectTransform Rect;
            public TextMeshProUGUI Main;
            public TextMeshProUGUI Sub;
            public RectTransform SubRect;
            public NumberSpec Spec;
            /// <summary>
            /// Time.time at spawn; age is now minus Born, and expiry happens once age reaches
            /// Duration.
            /// </summary>
            public float Born;
            public float Duration;
            /// <summary>
            /// Age at which the pop or slam animation starts; 0 at spawn, moved to the current age
            /// when a kill is detected so the animation replays.
            /// </summary>
            public float PopStart;
            public Vector3 World;
            /// <summary>
            /// World offset from the target's position at spawn, re-added to the target's current
            /// position each frame while following.
            /// </summary>
            public Vector3 Offset;
            public bool Follows;
            /// <summary>
            /// Either -1 or +1, the sign used for sideways drift and for tilt.
            /// </summary>
            public float Dir;
            public float Rand;
            public float Seed;
            /// <summary>
            /// Row index for Stack motion, counted in Spawn from other young numbers on the same
            /// target.
            /// </summary>
            public int Slot;
            public bool Placed;
            /// <summary>
            /// Upward nudge from Separate in 1080p-reference units; computed once, on the first
            /// Place.
            /// </summary>
            public float PushY;
            public Vector2 Screen;
            /// <summary>
            /// Configured size times SizeShare, before screen scaling; used for stacking and
            /// overlap boxes.
            /// </summary>
            public float Height;
            /// <summary>
            /// True once there is nothing left to decide about a kill for this item.
            /// </summary>
            public bool KillChecked;
            /// <summary>
            /// Chosen by Style; Place restyles whenever Main's font no longer matches this.
            /// </summary>
            public TMP_FontAsset Font;
            public Material Material;
            public TMP_FontAsset SubFont;
            public Material SubMaterial;
        }

        /// <summary>
        /// Length in seconds of the crit slam's squash phase.
        /// </summary>
        private const float CritSlamTime = 0.09f;
        /// <summary>
        /// Seconds after spawn during which a Damage number can still turn into a kill.
        /// </summary>
        private const float KillWindow = 0.25f;

        /// <summary>
        /// Oldest first, since Spawn appends; eviction therefore removes index 0.
        /// </summary>
        private static readonly List<Item> Live = new List<Item>(64);
        private static readonly Stack<Item> Pool = new Stack<Item>(64);
        private static GameObject _root;
        private static Canvas _canvas;
        /// <summary>
        /// Set by MarkDirty; the next Layout restyles every live item, then clears it.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Once set it is never cleared.
        /// </summary>
        private static bool _failed;

        internal static bool Failed { get { return _failed; } }
        /// <summary>
        /// Calling this builds the canvas if possible; null when failed or no base font is
        /// available yet.
        /// </summary>
        internal static Transform Root { get { return Ensure() ? _root.transform : null; } }

        internal static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Only the first failure logs and shuts down; later calls return at once.
        /// </summary>
        internal static void Fail(System.Exception e)
        {
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogError("Damage numbers failed and are off until restart; the game's numbers are back: " + e);
            Shutdown();
        }

        /// <summary>
        /// Destroying the root also destroys every item parented under it, so both lists are simply
        /// emptied.
        /// </summary>
        internal static void Shutdown()
        {
            Live.Clear();
            Pool.Clear();
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _canvas = null;
        }

        /// <summary>
        /// Builds the canvas only when NumberFonts.Base() is non-null, so creation is retried on
        /// each call until a base font exists.
        /// </summary>
        private static bool Ensure()
        {
            if (_failed) return false;
            if (_root != null) return true;
            if (NumberFonts.Base() == null) return false;
            _root = new GameObject("TelneVia Numbers");
            Object.DontDestroyOnLoad(_root);
            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5;
            _canvas.pixelPerfect = false;
            return true;
        }

        // --- Spawning --------------------------------------------------------

        internal static void Spawn(NumberSpec spec)
        {
            // Null specs and empty text are ignored, as is everything after a failure.
            if (spec == null || string.IsNullOrEmpty(spec.Text) || !Ensure()) return;

            // Evicts oldest numbers until there is room. With cap 3 and 3 live, one is removed and
            // the new one makes 3 again; with cap 0 or below, all are removed and the new one is
            // still added.
            int cap = Plugin.MaxNumbers.Value;
            while (Live.Count >= cap && Live.Count > 0)
            {
                Release(Live[0]);
                Live.RemoveAt(0);
            }

            Item item = Acquire();
            float now = Time.time;
            item.Spec = spec;
            item.Born = now;
            item.PopStart = 0.0f;
            // Crits and kills last CritDuration times longer, word-like roles 10% shorter:
            // Duration 1.0, CritDuration 1.5, crit Word gives 1.35 s.
            float scale = (spec.Crit || spec.Kill) ? Plugin.CritDuration.Value : 1.0f;
            if (spec.Role == NumberRole.Word || spec.Role == NumberRole.TooHard || spec.Role == NumberRole.Blocked) scale *= 0.9f;
            item.Duration = Plugin.Duration.Value * scale;

            // Small horizontal scatter on x and z so repeated hits at one point don't coincide
            // exactly.
            Vector3 jitter = new Vector3(Random.Range(-0.15f, 0.15f), 0.0f, Random.Range(-0.15f, 0.15f));
            item.World = spec.World + new Vector3(0.0f, Plugin.StartHeight.Value, 0.0f) + jitter;
            item.Follows = spec.Target != null;
            // Offset is only meaningful while following; it is taken after the start height and
            // jitter are applied.
            item.Offset = item.Follows ? item.World - spec.Target.transform.position : Vector3.zero;
            item.Dir = Random.value < 0.5f ? -1.0f : 1.0f;
            item.Rand = Random.Range(0.5f, 1.0f);
            item.Seed = Random.Range(0.0f, 100.0f);
            item.Placed = false;
            item.PushY = 0.0f;
            // Only Damage, non-kill numbers are watched for a kill in Place.
            item.KillChecked = spec.Role != NumberRole.Damage || spec.Kill;
            item.Slot = 0;

            // Slot counts other live numbers on the same target still within the first 70% of
            // their life, wrapped to 0..5; seven such numbers give slot 1.
            if (spec.Target != null)
            {
                for (int i = 0; i < Live.Count; i++)
                {
                    Item other = Live[i];
                    if (other.Spec == null || other.Spec.Target != spec.Target) continue;
                    if (now - other.Born < other.Duration * 0.7f) item.Slot++;
                }

                item.Slot %= 6;
            }

            // Styled while still inactive, then activated inside FontGuard like every other
            // activation or font change here.
            Style(item);
            FontGuard.Enter();
            try { item.Root.SetActive(true); }
            finally { FontGuard.Exit(); }

            Live.Add(item);
        }

        // --- Per frame -------------------------------------------------------

        private static float ScreenScale()
        {
            // Scale relative to a 1080-pixel-high screen, never below 0.3: 720 gives about 0.67,
            // 2160 gives 2.
            return Mathf.Max(0.3f, Screen.height / 1080.0f);
        }

        private static bool Wordy(NumberRole role)
        {
            return role == NumberRole.Word || role == NumberRole.TooHard || role == NumberRole.Blocked || role == NumberRole.Bonus;
        }

        /// <summary>
        /// Picks font and material, then applies size, style, spacing and text to the main and sub
        /// texts. The crit font wins over the word font; NumberFonts.Same keeps the main font.
        /// </summary>
        private static void Style(Item item)
        {
            NumberSpec spec = item.Spec;
            string fontName = Plugin.Font.Value;
            if (spec.Crit && Plugin.CritFont.Value != NumberFonts.Same) fontName = Plugin.CritFont.Value;
            else if (Wordy(spec.Role) && Plugin.WordFont.Value != NumberFonts.Same) fontName = Plugin.WordFont.Value;

            TMP_FontAsset font = NumberFonts.Get(fontName);
            bool crit = spec.Crit;
            TextEffect effect = crit ? Plugin.CritEffect.Value : Plugin.Effect.Value;
            float outline = crit ? Plugin.CritOutlineWidth.Value : Plugin.OutlineWidth.Value;
            Color ink = crit ? Plugin.ColorCritOutline.Value : Plugin.ColorOutline.Value;
            Color glow = Plugin.ColorEffect.Value;
            // With the Glow effect, a crit's glow is the bottom color pulled 35% toward orange at
            // alpha 0.8, ignoring the configured effect color.
            if (crit && effect == TextEffect.Glow)
            {
                glow = Color.Lerp(spec.Bottom, new Color(1.0f, 0.35f, 0.0f), 0.35f);
                glow.a = 0.8f;
            }

            item.Font = font;
            item.Material = NumberFonts.Material(font, outline, ink, effect, glow);

            float size = Plugin.Size.Value * spec.SizeShare;
            item.Height = size;

            TextMeshProUGUI main = item.Main;
            ApplyFont(main, item.Font, item.Material);
            FontStyles style = Plugin.Bold.Value ? FontStyles.Bold : FontStyles.Normal;
            if (crit && Plugin.CritItalic.Value) style |= FontStyles.Italic;
            main.fontStyle = style;
            main.characterSpacing = Plugin.Spacing.Value;
            main.fontSize = size * ScreenScale();
            main.text = spec.Text;

            // The sub line always uses the base font and non-crit outline, at half the base size
            // regardless of SizeShare. It sits below the main text: Size 40, SizeShare 1.5 gives
            // size 60 and an offset of -(37.2 + 12) = -49.2 at 1080p.
            if (!string.IsNullOrEmpty(spec.Sub))
            {
                item.SubFont = NumberFonts.Get(Plugin.Font.Value);
                item.SubMaterial = NumberFonts.Material(item.SubFont, Plugin.OutlineWidth.Value, Plugin.ColorOutline.Value, Plugin.Effect.Value, Plugin.ColorEffect.Value);
                TextMeshProUGUI sub = item.Sub;
                ApplyFont(sub, item.SubFont, item.SubMaterial);
                sub.fontStyle = Plugin.Bold.Value ? FontStyles.Bold : FontStyles.Normal;
                sub.fontSize = Plugin.Size.Value * 0.5f * ScreenScale();
                sub.text = spec.Sub;
                item.SubRect.anchoredPosition = new Vector2(0.0f, -(size * 0.62f + Plugin.Size.Value * 0.3f) * ScreenScale());
            }
            else
            {
                item.SubFont = null;
                item.SubMaterial = null;
                item.Sub.text = string.Empty;
            }
        }

        /// <summary>
        /// A null font leaves the text as it is; font and material are assigned only when they
        /// differ from the current ones.
        /// </summary>
        private static void ApplyFont(TextMeshProUGUI text, TMP_FontAsset font, Material material)
        {
            if (font == null) return;
            FontGuard.Enter();
            try
            {
                if (text.font != font) text.font = font;
                if (material != null && text.fontSharedMaterial != material) text.fontSharedMaterial = material;
            }
            finally
            {
                FontGuard.Exit();
            }
        }

        /// <summary>
        /// Reuses a pooled item whose GameObject still exists, dropping destroyed ones; otherwise
        /// builds a new inactive root holding the main text and a child holding the sub text.
        /// </summary>
        private static Item Acquire()
        {
            Item item;
            while (Pool.Count > 0)
            {
                item = Pool.Pop();
                if (item.Root != null) return item;
            }

            item = new Item();
            FontGuard.Enter();
            try
            {
                item.Root = new GameObject("Number", typeof(RectTransform));
                item.Root.SetActive(false);
                item.Root.transform.SetParent(_root.transform, false);
                item.Rect = (RectTransform)item.Root.transform;
                // Text does not wrap and may overflow, so these rects only anchor the center.
                item.Rect.sizeDelta = new Vector2(800.0f, 200.0f);

                item.Main = item.Root.AddComponent<TextMeshProUGUI>();
                Setup(item.Main);

                GameObject sub = new GameObject("Parts", typeof(RectTransform));
                sub.transform.SetParent(item.Root.transform, false);
                item.SubRect = (RectTransform)sub.transform;
                item.SubRect.sizeDelta = new Vector2(800.0f, 100.0f);
                item.Sub = sub.AddComponent<TextMeshProUGUI>();
                Setup(item.Sub);
            }
            finally
            {
                FontGuard.Exit();
            }
            return item;
        }

        private static void Setup(TextMeshProUGUI text)
        {
            text.raycastTarget = false;
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            text.text = string.Empty;
        }

        /// <summary>
        /// Spec is cleared even for destroyed items, which are not pooled; callers remove the item
        /// from Live themselves.
        /// </summary>
        private static void Release(Item item)
        {
            item.Spec = null;
            if (item.Root == null) return;
            FontGuard.Enter();
            try { item.Root.SetActive(false); }
            finally { FontGuard.Exit(); }
            Pool.Push(item);
        }

        // --- Motion ----------------------------------------------------------

        private static float EaseOut(float t)
        {
            t = 1.0f - Mathf.Clamp01(t);
            return 1.0f - t * t * t;
        }

        /// <summary>
        /// Smoothstep on [0,1]; t = 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3.0f - 2.0f * t);
        }

        /// <summary>
        /// Per-frame driver. Expiry runs even while hidden, so numbers keep aging off-screen; the
        /// loop runs backwards so RemoveAt does not skip items. The index passed to Place is the
        /// item's position in Live, which Separate uses to skip itself.
        /// </summary>
        internal static void Layout()
        {
            if (_root == null) return;
            if (!Plugin.Enabled.Value || !Plugin.NumbersOn.Value)
            {
                for (int i = Live.Count - 1; i >= 0; i--) Release(Live[i]);
                Live.Clear();
                return;
            }

            Camera camera = Utils.GetMainCamera();
            bool hidden = camera == null || Hud.IsUserHidden() || (Plugin.HideInMenus.Value && Plugin.InMenu());
            // Written only on change; a missing camera also counts as hidden, which keeps Place
            // from running without one.
            if (_canvas.enabled == hidden) _canvas.enabled = !hidden;

            if (_dirty)
            {
                _dirty = false;
                foreach (Item item in Live) Style(item);
            }

            float now = Time.time;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Item item = Live[i];
                if (item.Root == null || item.Spec == null || now - item.Born >= item.Duration)
                {
                    Release(item);
                    Live.RemoveAt(i);
                }
            }

            if (hidden || Live.Count == 0) return;

            float scale = ScreenScale();
            float maxDistance = Plugin.MaxDistance.Value;
            for (int i = 0; i < Live.Count; i++) Place(Live[i], camera, now, scale, maxDistance, i);
        }

        /// <summary>
        /// Positions, scales, tilts and fades one item for this frame.
        /// </summary>
        private static void Place(Item item, Camera camera, float now, float scale, float maxDistance, int index)
        {
            NumberSpec spec = item.Spec;
            float age = now - item.Born;
            float t = Mathf.Clamp01(age / item.Duration);

            Character target = spec.Target;
            if (item.Follows && Plugin.FollowTarget.Value && target != null) item.World = target.transform.position + item.Offset;

            // A kill is decided from the target's state, not from the damage message.
            if (!item.KillChecked)
            {
                if (age > KillWindow)
                {
                    item.KillChecked = true;
                }
                else if (target != null && !target.IsPlayer() && (target.IsDead() || target.GetHealth() <= 0.01f))
                {
                    item.KillChecked = true;
                    spec.Kill = true;
                    Numbers.KillLook(spec);
                    spec.Text = Numbers.Label(spec, spec.Value);
                    item.PopStart = age;
                    Style(item);
                }
            }

            if (item.Font != null && item.Main.font != item.Font) Style(item);

            // Behind the camera or beyond max distance plus 5 the item is shrunk to zero rather
            // than deactivated; it keeps aging and returns when visible again.
            Vector3 screen = Utils.WorldToScreenPointScaled(camera, item.World);
            if (screen.z <= 0.05f || screen.z > maxDistance + 5.0f)
            {
                Hide(item);
                return;
            }

            float farthest = Mathf.Max(5.0f, maxDistance);
            // Shrinks from full size at 4 units to FarSize at max(5, MaxDistance): MaxDistance 40,
            // FarSize 0.6 and depth 22 give 0.8.
            float farScale = Mathf.Lerp(1.0f, Plugin.FarSize.Value, Mathf.InverseLerp(4.0f, farthest, screen.z));

            Vector2 offset = Motion(item, spec, age, t);
            float t0 = age - item.PopStart;
            float stretch = 1.0f;
            float tilt = 0.0f;
            float fadeIn = 1.0f;
            // Non-crits always take the pop branch.
            CritMotion critMove = spec.Crit ? Plugin.CritMove.Value : CritMotion.SameAsNumbers;

            // Slam: stretch falls from 2.8 to 0.9 over 0.09 s (t0 = 0.045 gives 2.325) while
            // fading in over 0.05 s, then settles to 1 over 0.14 s with a shake decaying over 0.32
            // s; tilt decays over 0.3 s.
            if (critMove == CritMotion.Slam)
            {
                if (t0 < CritSlamTime)
                {
                    float e = t0 / CritSlamTime;
                    stretch = Mathf.Lerp(2.8f, 0.9f, e * e);
                    fadeIn = Mathf.Clamp01(t0 / 0.05f);
                }
                else
                {
                    stretch = Mathf.Lerp(0.9f, 1.0f, Smooth((t0 - CritSlamTime) / 0.14f));
                    float fade = 1.0f - Mathf.Clamp01((t0 - CritSlamTime) / 0.32f);
                    float power = Plugin.CritShake.Value * fade;
                    if (power > 0.01f)
                    {
                        offset.x += Mathf.Sin(t0 * 95.0f + item.Seed) * power;
                        offset.y += Mathf.Cos(t0 * 81.0f + item.Seed * 1.3f) * power * 0.6f;
                    }
                }

                tilt = Plugin.CritTilt.Value * item.Dir * (1.0f - Smooth(t0 / 0.3f));
            }
            else
            {
                // Pop strength grows 1.8× for crit Pop and 1.4× for Pop motion, and kills get at
                // least 1. Stretch rises from 0.55 to a peak of 1 + 0.55·pop (1.55 at pop 1) in
                // 0.07 s, then settles to 1 over 0.15 s.
                float pop = Plugin.Pop.Value * (critMove == CritMotion.Pop ? 1.8f : 1.0f) * (Plugin.Motion.Value == NumberMotion.Pop ? 1.4f : 1.0f);
                if (spec.Kill) pop = Mathf.Max(pop, 1.0f);
                if (pop > 0.001f)
                {
                    float peak = 1.0f + 0.55f * pop;
                    stretch = t0 < 0.07f
                        ? Mathf.Lerp(0.55f, peak, t0 / 0.07f)
                        : Mathf.Lerp(peak, 1.0f, Smooth((t0 - 0.07f) / 0.15f));
                }

                if (critMove == CritMotion.Pop) tilt = Plugin.CritTilt.Value * 0.5f * item.Dir * (1.0f - Smooth(t0 / 0.25f));
                fadeIn = Mathf.Clamp01(t0 / 0.03f);
            }

            // The first visible frame fixes the screen snapshot and PushY; later frames never
            // re-separate.
            if (!item.Placed)
            {
                item.Placed = true;
                item.Screen = new Vector2(screen.x, screen.y);
                if (Plugin.AvoidOverlap.Value) Separate(item, index, now, scale * farScale);
            }

            float fadeShare = Plugin.FadeShare.Value;
            // Fully opaque until the last FadeShare of life, then linear to zero: FadeShare 0.4 at
            // t = 0.8 gives 0.5.
            float alpha = t < 1.0f - fadeShare ? 1.0f : 1.0f - (t - (1.0f - fadeShare)) / fadeShare;
            alpha = Mathf.Clamp01(alpha) * fadeIn;

            RectTransform rect = item.Rect;
            // Offsets are in 1080p-reference units, scaled by screen and distance before being
            // added to the projected pixel position.
            rect.position = new Vector3(screen.x + offset.x * scale * farScale, screen.y + (offset.y + item.PushY) * scale * farScale, 0.0f);
            rect.localScale = Vector3.one * (stretch * farScale);
            rect.localRotation = Mathf.Abs(tilt) > 0.01f ? Quaternion.Euler(0.0f, 0.0f, tilt) : Quaternion.identity;
            Paint(item, alpha);
        }

        /// <summary>
        /// Visibility is by zero scale, which Place resets on the next visible frame.
        /// </summary>
        private static void Hide(Item item)
        {
            if (item.Rect.localScale.x != 0.0f) item.Rect.localScale = Vector3.zero;
        }

        /// <summary>
        /// Returns the offset in reference units. The default arc rise·(2.4t − 2t²) peaks at t =
        /// 0.6 with 0.72·rise and ends at 0.4·rise; Fountain peaks at t = 0.5 with 0.91·rise and
        /// lands back at 0; Stack adds one text height per slot.
        /// </summary>
        private static Vector2 Motion(Item item, NumberSpec spec, float age, float t)
        {
            float rise = Plugin.Rise.Value;
            float drift = Plugin.Drift.Value * item.Rand * item.Dir;

            if (spec.Crit && Plugin.CritMove.Value != CritMotion.SameAsNumbers)
            {
                // The slam handles its own position, this is the gentle rise under it.
                return new Vector2(drift * 0.15f * t, rise * 0.45f * EaseOut(t));
            }

            switch (Plugin.Motion.Value)
            {
                case NumberMotion.Rise:
                    return new Vector2(0.0f, rise * EaseOut(t));

                case NumberMotion.Float:
                    return new Vector2(0.0f, rise * 0.5f * t);

                case NumberMotion.Fountain:
                    return new Vector2(drift * 1.8f * t, rise * 1.4f * (2.6f * t - 2.6f * t * t));

                case NumberMotion.Pop:
                    return new Vector2(0.0f, rise * 0.25f * EaseOut(t));

                case NumberMotion.Stack:
                    return new Vector2(0.0f, item.Slot * item.Height * 1.05f + rise * 0.35f * EaseOut(t));

                default:
                    return new Vector2(drift * t, rise * (2.4f * t - 2.0f * t * t));
            }
        }

        /// <summary>
        /// Up to six passes against other placed items younger than 0.35 s, using boxes 0.95 text
        /// heights tall and max(1.4, 0.55 per character) heights wide. Each overlap pushes up by
        /// half the summed heights, so two size-40 numbers at the same spot move 38 apart. Stops
        /// after a pass with no push.
        /// </summary>
        private static void Separate(Item item, int index, float now, float scale)
        {
            float height = item.Height * 0.95f;
            float width = Mathf.Max(item.Height * 1.4f, item.Height * 0.55f * item.Spec.Text.Length);
            for (int pass = 0; pass < 6; pass++)
            {
                bool pushed = false;
                for (int i = 0; i < Live.Count; i++)
                {
                    if (i == index) continue;
                    Item other = Live[i];
                    if (other == item || !other.Placed || other.Spec == null || now - other.Born > 0.35f) continue;

                    // Pixel distances are divided by the scale so they compare with the unscaled
                    // heights.
                    float dx = Mathf.Abs(item.Screen.x - other.Screen.x) / scale;
                    float dy = Mathf.Abs((item.Screen.y + item.PushY * scale) - (other.Screen.y + other.PushY * scale)) / scale;
                    float otherWidth = Mathf.Max(other.Height * 1.4f, other.Height * 0.55f * other.Spec.Text.Length);
                    if (dx < (width + otherWidth) * 0.5f && dy < (height + other.Height * 0.95f) * 0.5f)
                    {
                        item.PushY += (height + other.Height * 0.95f) * 0.5f;
                        pushed = true;
                    }
                }

                if (!pushed) return;
            }
        }

        /// <summary>
        /// Applies fade alpha to both colors, then either a top-to-bottom vertex gradient (crits,
        /// or when enabled) or a flat top color. White main color keeps the gradient untinted.
        /// </summary>
        private static void Paint(Item item, float alpha)
        {
            NumberSpec spec = item.Spec;
            Color top = spec.Top;
            Color bottom = spec.Bottom;
            top.a *= alpha;
            bottom.a *= alpha;

            TextMeshProUGUI main = item.Main;
            bool gradient = spec.Crit || Plugin.Gradient.Value;
            if (gradient)
            {
                if (!main.enableVertexGradient) main.enableVertexGradient = true;
                main.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
                main.colorGradient = new VertexGradient(top, top, bottom, bottom);
            }
            else
            {
                if (main.enableVertexGradient) main.enableVertexGradient = false;
                main.color = top;
            }

            // The sub line is white with the same alpha, and its font is reapplied if it no longer
            // matches.
            if (item.SubFont != null)
            {
                item.Sub.color = new Color(1.0f, 1.0f, 1.0f, alpha);
                if (item.Sub.font != item.SubFont) ApplyFont(item.Sub, item.SubFont, item.SubMaterial);
            }
        }
    }
}
