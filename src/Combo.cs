/*
 * Counts hits that land within a rolling window, sums their damage and draws both as a HUD label.
 * AddHit and AddDamage only update the counters. Layout shows or hides the label, builds its
 * objects lazily under NumberView.Root through Ensure, and rewrites text only when the shown
 * values change. It also makes the label pop on each hit and fades it out once the window has
 * passed. MarkDirty clears the caches so the next Layout reapplies the font, material and text.
 */
using TMPro;
using UnityEngine;

namespace TelneVia
{
    internal static class Combo
    {
        private const float FadeOut = 0.45f;

        private static int _count;
        private static float _damage;
        /// <summary>
        /// Starts far in the past, so the first hit always opens a new combo.
        /// </summary>
        private static float _last = -100f;
        private static float _bump;
        private static int _frame = -1;

        private static GameObject _root;
        private static RectTransform _rect;
        private static TextMeshProUGUI _countText;
        private static TextMeshProUGUI _totalText;
        private static RectTransform _totalRect;
        private static TMP_FontAsset _font;
        private static Material _material;
        private static int _shownCount = -1;
        private static int _shownDamage = -1;

        internal static void AddHit(float damage)
        {
            if (!Plugin.Enabled.Value || !Plugin.ComboOn.Value) return;
            // A gap longer than ComboWindow starts a fresh combo; with a window of 2, a hit 2.1
            // seconds after the last one resets the count to 1.
            if (Time.time - _last > Plugin.ComboWindow.Value) { _count = 0; _damage = 0f; }
            _count++;
            _damage += Mathf.Max(0f, damage);
            _last = Time.time;
            _bump = 1f;
        }

        /// Damage arriving after a hit counts towards that combo while it is still alive.
        internal static void AddDamage(float damage)
        {
            // This allows 0.5 seconds of grace past the window and never moves _last or the count,
            // so late damage cannot keep a combo alive.
            if (Time.time - _last > Plugin.ComboWindow.Value + 0.5f) return;
            _damage += Mathf.Max(0f, damage);
        }

        // ---------------- Display ----------------

        internal static void Layout()
        {
            float idle = Time.time - _last;
            float window = Plugin.ComboWindow.Value;
            // The label lingers for FadeOut seconds past the window; with a window of 2 it is
            // visible until 2.45 seconds after the last hit.
            bool visible = Plugin.Enabled.Value && Plugin.ComboOn.Value
                && _count >= Plugin.ComboMin.Value && idle <= window + FadeOut
                && !Hud.IsUserHidden() && !(Plugin.HideInMenus.Value && Plugin.InMenu())
                && Player.m_localPlayer != null;
            if (!visible)
            {
                // Hiding is done by scaling to zero rather than by deactivating, and _rect is only
                // touched once Ensure has built it.
                if (_root != null && _rect.localScale.x != 0f) _rect.localScale = Vector3.zero;
                return;
            }
            if (!Ensure()) return;

            // Scales against a 1080-pixel-high screen with a floor of 0.3, so a 720-pixel screen
            // gives about 0.67.
            float scale = Mathf.Max(0.3f, Screen.height / 1080f);
            TMP_FontAsset requested = NumberFonts.Get(Plugin.Font.Value);
            bool fontChanged = requested != _font;
            // The material is rebuilt only when the requested font differs from the cached one, so
            // outline or effect settings take hold after MarkDirty nulls the cache.
            if (fontChanged)
            {
                _font = requested;
                _material = NumberFonts.Material(requested, Plugin.OutlineWidth.Value,
                    Plugin.ColorOutline.Value, Plugin.Effect.Value, Plugin.ColorEffect.Value);
                Apply(_countText);
                Apply(_totalText);
            }
            else if (_countText.font != _font)
            {
                Apply(_countText);
                Apply(_totalText);
            }

            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                // The bump drops from 1 to 0 over 0.18 seconds of unscaled time, and the frame
                // check stops repeated calls in one frame from decaying it twice.
                _bump = Mathf.Max(0f, _bump - Time.unscaledDeltaTime / 0.18f);
            }

            // Fade goes linearly from 1 to 0 over FadeOut; with a window of 2, an idle time of 2.2
            // gives about 0.56.
            float fade = idle <= window ? 1f : 1f - (idle - window) / FadeOut;

            if (_count != _shownCount)
            {
                _shownCount = _count;
                _countText.text = _count + "<size=55%> " + Plugin.ComboLabel.Value + "</size>";
            }
            int total = Mathf.RoundToInt(_damage);
            bool showTotal = Plugin.ComboTotal.Value && _damage > 0.5f;
            // Change detection uses the rounded total, so 12.3 and 12.4 cause no rewrite; below
            // 0.5 damage, or with the total off, the line is cleared once.
            if (showTotal && total != _shownDamage)
            {
                _shownDamage = total;
                _totalText.text = Numbers.Format(_damage);
            }
            else if (!showTotal && _totalText.text.Length > 0)
            {
                _shownDamage = -1;
                _totalText.text = string.Empty;
            }

            float size = Plugin.ComboSize.Value * scale;
            _countText.fontSize = size;
            _totalText.fontSize = size * 0.55f;
            _totalRect.anchoredPosition = new Vector2(0f, -size * 0.85f);

            Color countColor = Plugin.ComboColor.Value;
            countColor.a *= fade;
            _countText.color = countColor;
            Color totalColor = Plugin.ComboTotalColor.Value;
            totalColor.a *= fade;
            _totalText.color = totalColor;

            _rect.position = new Vector3(Plugin.ComboX.Value * Screen.width,
                Plugin.ComboY.Value * Screen.height, 0f);

            // On a hit the label grows to 1.35 times its size and tilts by 4 degrees, and both
            // ease back as the bump falls, quadratically for the scale.
            float k = 1f + 0.35f * _bump * _bump;
            _rect.localScale = Vector3.one * k;
            _rect.localRotation = Quaternion.Euler(0f, 0f, -4f * _bump);
        }

        private static void Apply(TextMeshProUGUI text)
        {
            if (_font == null) return;
            // Exit sits in finally, so an exception while assigning the font cannot leave the
            // guard entered.
            FontGuard.Enter();
            try
            {
                text.font = _font;
                if (_material != null) text.fontSharedMaterial = _material;
            }
            finally
            {
                FontGuard.Exit();
            }
            text.fontStyle = Plugin.Bold.Value
                ? FontStyles.Bold | FontStyles.Italic
                : FontStyles.Italic;
        }

        internal static void MarkDirty()
        {
            _font = null;
            _shownCount = -1;
            _shownDamage = -1;
        }

        private static bool Ensure()
        {
            if (_root != null) return true;
            Transform holder = NumberView.Root;
            // Returns false while the holder does not exist yet, so Layout simply skips that call.
            if (holder == null) return false;

            FontGuard.Enter();
            try
            {
                _root = new GameObject("Combo", typeof(RectTransform));
                _root.transform.SetParent(holder, false);
                _rect = (RectTransform)_root.transform;
                _rect.sizeDelta = new Vector2(500f, 120f);

                _countText = _root.AddComponent<TextMeshProUGUI>();
                Setup(_countText);

                GameObject total = new GameObject("Total", typeof(RectTransform));
                total.transform.SetParent(_root.transform, false);
                _totalRect = (RectTransform)total.transform;
                _totalRect.sizeDelta = new Vector2(500f, 80f);
                _totalText = total.AddComponent<TextMeshProUGUI>();
                Setup(_totalText);
            }
            finally
            {
                FontGuard.Exit();
            }
            // The new texts have no font or content yet, so the caches are reset to make the next
            // Layout fill them.
            _font = null;
            _shownCount = -1;
            _shownDamage = -1;
            return true;
        }

        private static void Setup(TextMeshProUGUI text)
        {
            // The label catches no pointer events, and long numbers overflow the rectangle instead
            // of wrapping.
            text.raycastTarget = false;
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            text.text = string.Empty;
        }
    }
}
