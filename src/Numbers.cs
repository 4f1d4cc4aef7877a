/*
 * Captures the game's floating text calls through a Harmony prefix and queues them instead of
 * letting the game draw them. Once per frame, Flush decodes each queued call into a role, element
 * kind, grade, crit flag and value. Damage or taken calls at the same point for the same party are
 * merged into one total, coloured by their largest part. Other roles become single labels, and
 * every result goes to NumberView.Spawn. The static buffers are shared across frames. The queue is
 * cleared on each Flush. A processing failure sets _failed, which turns Active off and hands text
 * back to the game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TelneVia
{
    internal static class Numbers
    {
        /// <summary>
        /// Codes from 100 up to 100 + 16 × 7 = 212 (exclusive) are read by Decode as packed kind,
        /// grade and crit values.
        /// </summary>
        private const int PovBase = 100;
        private const int PovStride = 16;
        private const int PovKinds = 7;
        /// <summary>
        /// Grades index GradeFade. Grade 0 gives no fade, 2 gives 0.6, 4 gives 1 (the full resisted
        /// colour), and 5 gives 0 again, so weak hits keep their own colour.
        /// </summary>
        private const int GradeNormal = 0;
        private const int GradeResist = 2;
        private const int GradeImmune = 4;
        private const int GradeWeak = 5;

        /// <summary>
        /// One queued call read back as role, kind, grade, crit and parsed value. Decode rebuilds
        /// it whenever needed instead of storing it.
        /// </summary>
        private struct Decoded
        {
            public NumberRole Role;
            public int Kind;
            public int Grade;
            public bool Crit;
            public float Value;
            public string Text;
            public bool Skip;     // off by the player's setting — still eaten, so the game draws nothing
        }

        /// <summary>
        /// Arguments of one intercepted AddInworldText call, with the text type kept as a plain
        /// integer so Decode can test the packed range.
        /// </summary>
        private struct Raw
        {
            public int Code;
            public Vector3 Pos;
            public string Text;
            public bool MySelf;
        }

        /// <summary>
        /// Share of the blend toward the resisted colour for each grade, before ResistFade scaling.
        /// Its length also caps decoded grades at 5.
        /// </summary>
        private static readonly float[] GradeFade = { 0f, 0.35f, 0.6f, 0.82f, 1f, 0f };

        /// <summary>
        /// Calls captured this frame, in arrival order. Process lets the earliest call of a hit
        /// seed its group.
        /// </summary>
        private static readonly List<Raw> Queue = new List<Raw>(32);
        /// <summary>
        /// Queue indices of the group being drawn, shared by Process and Damage.
        /// </summary>
        private static readonly List<int> Group = new List<int>(8);
        /// <summary>
        /// Marks queue indices already drawn or merged. It is regrown to twice the queue size when
        /// too short.
        /// </summary>
        private static bool[] _used = new bool[32];
        private static readonly StringBuilder Builder = new StringBuilder();

        // The game's own text distance: read once, replaced while on, restored once we are done.
        private static float _gameMaxDistance = -1f;

        // Failed once, off for the rest of the session: a failure here must never take the game's numbers
        // with it.
        private static bool _failed;

        /// <summary>
        /// Prefixes AddInworldText at priority 800 so the game's calls are captured. When the
        /// plugin keyed by Plugin.BarheimGuid is loaded, it also prefixes that plugin's Emit by
        /// reflection. A missing type or method, or a throwing patch, only logs a warning and
        /// leaves Emit alone.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            Plugin.PatchMethod(harmony, typeof(DamageText), "AddInworldText", typeof(Numbers), nameof(BeforeText), null, 800);
            if (!Chainloader.PluginInfos.ContainsKey(Plugin.BarheimGuid)) return;
            try
            {
                var type = AccessTools.TypeByName("HPBarheim.Hud.DamageNumberManager");
                var method = type != null ? AccessTools.Method(type, "Emit") : null;
                if (method == null) { Plugin.Log.LogWarning("HP Barheim's damage number method was not found; its numbers may show next to these."); return; }
                var prefix = new HarmonyMethod(AccessTools.Method(typeof(Numbers), nameof(BeforeBarheimEmit))) { priority = 800 };
                harmony.Patch(method, prefix: prefix);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not hide HP Barheim's damage numbers: " + e.Message); }
        }

        internal static bool Active
        {
            // True only while nothing has failed here or in NumberView and both the master and
            // numbers switches are on. Every entry point checks it first.
            get { return !_failed && Plugin.Enabled.Value && Plugin.NumbersOn.Value && !NumberView.Failed; }
        }

        private static bool BeforeBarheimEmit()
        {
            // A prefix returning false skips the original, so the other plugin's numbers are
            // hidden only while this is active and HideBarheim is set.
            return !Active || !Plugin.HideBarheim.Value;
        }

        private static bool BeforeText(DamageText.TextType type, Vector3 pos, string text, bool mySelf)
        {
            // Returning false stops the game from drawing the text; the call waits in the queue
            // for Flush. When inactive, the game draws it as usual.
            if (!Active) return true;
            Queue.Add(new Raw { Code = (int)type, Pos = pos, Text = text, MySelf = mySelf });
            return false;
        }

        internal static void AddShield(Vector3 pos, float value)
        {
            // Shield numbers skip the queue and are drawn at once on the local player. Values
            // under 0.05 are dropped.
            if (!Active || !Plugin.ShowShield.Value || value < 0.05f) return;
            var color = Plugin.ColorShield.Value;
            var spec = new NumberSpec { Role = NumberRole.Shield, Text = Format(value), Top = color, Bottom = Darker(color), SizeShare = Plugin.TakenSize.Value, World = pos, Target = Player.m_localPlayer, Value = value };
            NumberView.Spawn(spec);
        }

        // Once per frame: drawing out whatever the game has written this frame, grouped, and put this
        // frame's calls away.
        internal static void Flush()
        {
            // Runs ahead of the empty check, so the distance goes back on the first frame after
            // switching off even when no text arrived.
            KeepGameDistance();
            if (Queue.Count == 0) return;
            // Calls queued just before switching off are dropped, not given back to the game.
            if (!Active) { Queue.Clear(); return; }
            try { Process(); }
            catch (Exception e) { _failed = true; Plugin.Log.LogError("Damage numbers failed and are off until restart; the game's numbers are back: " + e); }
            // Also runs after a failure, so the broken batch is never retried.
            Queue.Clear();
        }

        /// <summary>
        /// The -1 sentinel means nothing has been captured yet. The game's distance is read from
        /// the first instance seen, and each frame then writes either the configured distance or
        /// the captured one.
        /// </summary>
        private static void KeepGameDistance()
        {
            var text = DamageText.instance;
            if (text == null) return;
            if (_gameMaxDistance < 0f) _gameMaxDistance = text.m_maxTextDistance;
            text.m_maxTextDistance = Active ? Plugin.MaxDistance.Value : _gameMaxDistance;
        }

        // Leaving: the game's own text distance goes back.
        internal static void Stop()
        {
            var text = DamageText.instance;
            // Writes back only when a distance was actually captured.
            if (text != null && _gameMaxDistance >= 0f) text.m_maxTextDistance = _gameMaxDistance;
        }

        /// <summary>
        /// Walks the queue once. Each unused call either becomes its own label or seeds a group
        /// that takes in later unused calls with the same hit and role. For example, fire, frost
        /// and physical calls at one point give one Damage call with Group {0,1,2}; with Separate
        /// they give three.
        /// </summary>
        private static void Process()
        {
            var count = Queue.Count;
            // Grown before clearing, so every index below count is valid.
            if (_used.Length < count) _used = new bool[count * 2];
            for (int i = 0; i < count; i++) _used[i] = false;
            var parts = Plugin.Parts.Value;
            for (int i = 0; i < count; i++)
            {
                if (_used[i]) continue;
                _used[i] = true;
                var raw = Queue[i];
                var first = Decode(raw);
                // A skipped first call seeds no group, so later same-hit calls can still seed
                // their own.
                if (first.Skip) continue;
                if (first.Role != NumberRole.Damage && first.Role != NumberRole.Taken)
                {
                    Other(raw, first);
                    continue;
                }
                Group.Clear();
                Group.Add(i);
                // With Separate, each call is drawn alone and nothing is merged.
                if (parts != ElementParts.Separate)
                {
                    for (int j = i + 1; j < count; j++)
                    {
                        // Candidates are compared with the seed call, not the previous member.
                        // Only the role must match, so a heal at the same spot is never merged
                        // into damage.
                        if (_used[j] || !SameHit(raw, Queue[j])) continue;
                        var role = Decode(Queue[j]).Role;
                        if (role != first.Role) continue;
                        Group.Add(j);
                        _used[j] = true;
                    }
                }
                Damage(parts);
            }
        }

        // Same point, same party.
        private static bool SameHit(Raw a, Raw b)
        {
            // The horizontal distance must be under 0.05 (0.0025 squared), and b must lie between
            // 0.01 below and 2.3 above a, so order matters. With a at y 1.0 and b at 2.5 they
            // match (dy 1.5); with b at 0.9 they do not.
            if (a.MySelf != b.MySelf) return false;
            var dx = a.Pos.x - b.Pos.x;
            var dz = a.Pos.z - b.Pos.z;
            var dy = b.Pos.y - a.Pos.y;
            return dx * dx + dz * dz < 0.0025f && dy > -0.01f && dy < 2.3f;
        }

        private static Decoded Decode(Raw raw)
        {
            // For packed codes, s = code − 100, kind = s / 16, grade = the low three bits clamped
            // to 0–5, and bit 8 marks a crit. For example, code 141 gives s 41, kind 2 and g 9, so
            // crit is true and grade is 1. Non-numeric text turns damage roles into Word.
            var d = new Decoded { Kind = 0, Grade = 0, Text = raw.Text };
            var has = TryNumber(raw.Text, out var v);
            d.Value = v;
            switch (raw.Code)
            {
                case >= PovBase and < PovBase + PovStride * PovKinds:
                {
                    // kind * 16 + grade, +8 when critical
                    int s = raw.Code - PovBase;
                    d.Kind = s / PovStride;
                    int g = s % PovStride;
                    d.Crit = (g & 8) != 0;
                    d.Grade = Mathf.Clamp(g & 7, 0, GradeFade.Length - 1);
                    d.Role = raw.MySelf ? NumberRole.Taken : NumberRole.Damage;
                    if (!has) d.Role = NumberRole.Word;
                    break;
                }
                case (int)DamageText.TextType.Normal: case (int)DamageText.TextType.Resistant: case (int)DamageText.TextType.Weak: case (int)DamageText.TextType.Immune:
                {
                    d.Role = raw.MySelf ? NumberRole.Taken : NumberRole.Damage;
                    d.Grade = (DamageText.TextType)raw.Code switch { DamageText.TextType.Resistant => GradeResist, DamageText.TextType.Weak => GradeWeak, DamageText.TextType.Immune => GradeImmune, _ => GradeNormal };
                    if (!has) d.Role = NumberRole.Word;
                    break;
                }
                case (int)DamageText.TextType.Heal: d.Role = NumberRole.Heal; break;
                case (int)DamageText.TextType.TooHard: d.Role = NumberRole.TooHard; break;
                case (int)DamageText.TextType.Blocked: d.Role = NumberRole.Blocked; break;
                // Numeric bonus text is shown as a critical damage number; anything else stays a
                // Bonus word.
                case (int)DamageText.TextType.Bonus: d.Role = has ? NumberRole.Damage : NumberRole.Bonus; d.Crit = has; break;
                // Any other code is classified only by whether its text parses.
                default: d.Role = has ? (raw.MySelf ? NumberRole.Taken : NumberRole.Damage) : NumberRole.Word; break;
            }
            // Applies the show switches and thresholds. Damage and taken values under 0.05 hide
            // unless ShowZero is set. Heals and blocks at or under 0.05 always hide.
            switch (d.Role)
            {
                case NumberRole.Damage: d.Skip = !has || (v < 0.05f && !Plugin.ShowZero.Value); break;
                case NumberRole.Taken: d.Skip = !Plugin.ShowTaken.Value || !has || (v < 0.05f && !Plugin.ShowZero.Value); break;
                case NumberRole.Heal: d.Skip = !Plugin.ShowHeals.Value || !has || v <= 0.05f; break;
                case NumberRole.Blocked: d.Skip = !Plugin.ShowBlocked.Value || !has || v <= 0.05f; break;
                case NumberRole.Word: case NumberRole.Bonus: d.Skip = !Plugin.ShowWords.Value || string.IsNullOrEmpty(raw.Text); break;
                case NumberRole.TooHard: d.Skip = !Plugin.ShowTooHard.Value; break;
            }
            return d;
        }

        /// <summary>
        /// Parses invariant-culture floats after trimming whitespace and a leading '+', so "+12.5"
        /// gives 12.5. Null or empty text returns false with 0.
        /// </summary>
        private static bool TryNumber(string text, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(text)) return false;
            return float.TryParse(text.Trim().TrimStart('+'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Sums the group and ORs its crit flags. Kind and grade come from the largest part (the
        /// earlier one on ties), and the anchor is the lowest point. For example, 30 physical plus
        /// 45 fire gives 75, coloured as fire.
        /// </summary>
        private static void Damage(ElementParts parts)
        {
            var first = Queue[Group[0]];
            var mine = first.MySelf;
            float total = 0f;
            bool crit = false;
            float strongest = -1f;
            int kind = 0, grade = 0;
            var point = first.Pos;
            foreach (var index in Group)
            {
                var d = Decode(Queue[index]);
                total += d.Value;
                crit |= d.Crit;
                if (d.Value > strongest) { strongest = d.Value; kind = d.Kind; grade = d.Grade; }
                if (Queue[index].Pos.y < point.y) point = Queue[index].Pos;
            }
            var role = mine ? NumberRole.Taken : NumberRole.Damage;
            // Outgoing damage looks for the nearest character other than the local player around
            // the anchor.
            var target = mine ? Player.m_localPlayer : FindTarget(point, true);
            // Taken numbers are never drawn as critical.
            var spec = new NumberSpec { Role = role, World = point, Target = target, Value = total, Kind = kind, Crit = crit && !mine };
            if (mine)
            {
                // A taken total under 0.05 uses the resisted colour.
                var color = total < 0.05f ? Plugin.ColorResisted.Value : Plugin.ColorTaken.Value;
                spec.Top = color;
                spec.Bottom = Darker(color);
                spec.SizeShare = Plugin.TakenSize.Value;
                spec.Text = Format(total);
            }
            else Paint(spec, kind, grade, total, target);
            // The component detail is laid out when elements are combined.
            if (parts == ElementParts.TotalWithParts && Group.Count > 1)
            {
                // Builder is shared, so it is reset first. Parts are joined by two spaces, each
                // wrapped in a rich-text colour tag.
                Builder.Length = 0;
                foreach (var index in Group)
                {
                    var d = Decode(Queue[index]);
                    var color = mine ? Plugin.ColorTaken.Value : GradeColor(d.Kind, d.Grade);
                    if (Builder.Length > 0) Builder.Append("  ");
                    Builder.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(color)).Append('>').Append(Format(d.Value)).Append("</color>");
                }
                spec.Sub = Builder.ToString();
            }
            NumberView.Spawn(spec);
            AfterDamage(spec, total);
        }

        private static void AfterDamage(NumberSpec spec, float total)
        {
            // Only outgoing damage on a target that Impact.HitByMe accepts is added to the combo,
            // and only its crits notify Impact.
            if (spec.Role != NumberRole.Damage || spec.Target == null || !Impact.HitByMe(spec.Target)) return;
            Combo.AddDamage(total);
            if (spec.Crit) Impact.OnCriticalNumber(spec.Target);
        }

        private static void Paint(NumberSpec spec, int kind, int grade, float value, Character target)
        {
            // Layers apply in order: grade colour, heavy, crit, then kill, and each can overwrite
            // colour or size. Heavy needs no crit and value / maxHealth ≥ HeavyThreshold. For
            // example, 60 damage on a 200-health target is 0.3, which is heavy at a 0.25
            // threshold.
            var color = GradeColor(kind, grade);
            spec.Top = color;
            spec.Bottom = Plugin.Gradient.Value ? Darker(color) : color;
            // Weak elemental hits are drawn 12% larger.
            spec.SizeShare = grade == GradeWeak && kind != 0 ? 1.12f : 1f;
            var maxHealth = target != null ? target.GetMaxHealth() : 0f;
            spec.Heavy = !spec.Crit && Plugin.HeavyThreshold.Value > 0f && maxHealth > 0f && value / maxHealth >= Plugin.HeavyThreshold.Value;
            spec.Kill = target != null && !target.IsPlayer() && (target.IsDead() || target.GetHealth() <= 0.01f);
            if (spec.Heavy)
            {
                // Only plain physical heavy hits take the heavy colour; elemental and weak hits
                // keep theirs.
                if (kind == 0 && grade != GradeWeak) { spec.Top = Plugin.ColorHeavy.Value; spec.Bottom = Darker(spec.Top); }
                spec.SizeShare *= Plugin.HeavySize.Value;
            }
            // The base is raised to at least 1 before scaling, so a crit is never smaller than
            // CritSize.
            if (spec.Crit) { CritLook(spec, kind); spec.SizeShare = Mathf.Max(spec.SizeShare, 1f) * Plugin.CritSize.Value; }
            if (spec.Kill) KillLook(spec);
            spec.Text = Label(spec, value);
        }

        internal static void CritLook(NumberSpec spec, int kind)
        {
            // The element colour, lightened 35% toward white, is used only when CritElement and
            // ElementColors are both on and the kind is elemental. Otherwise the configured crit
            // pair is used.
            if (Plugin.CritElement.Value && kind > 0 && Plugin.ElementColors.Value)
            {
                var element = ElementColor(kind);
                spec.Top = Color.Lerp(element, Color.white, 0.35f);
                spec.Bottom = Darker(element);
            }
            else { spec.Top = Plugin.CritTop.Value; spec.Bottom = Plugin.CritBottom.Value; }
        }

        // The kill's enlargement is a lower bound: a critical ordered above keeps its own.
        internal static void KillLook(NumberSpec spec)
        {
            if (!spec.Crit) { spec.Top = Plugin.ColorKill.Value; spec.Bottom = Darker(spec.Top); }
            spec.SizeShare = Mathf.Max(spec.SizeShare, Plugin.KillSize.Value);
        }

        internal static string Label(NumberSpec spec, float value)
        {
            // For example, a crit kill reads as CritPrefix, the formatted value, CritSuffix, then
            // KillSuffix.
            var text = Format(value);
            if (spec.Crit) text = Plugin.CritPrefix.Value + text + Plugin.CritSuffix.Value;
            if (spec.Kill) text += Plugin.KillSuffix.Value;
            return text;
        }

        private static void Other(Raw raw, Decoded d)
        {
            // Heals anchor on the nearest character's top point, with the local player included.
            // Too-hard text has no target. Words and bonuses exclude the local player unless the
            // text was theirs, and a bonus is 1.3 times word size in the crit colour.
            var spec = new NumberSpec { Role = d.Role, World = raw.Pos, Value = d.Value };
            Color color;
            switch (d.Role)
            {
                case NumberRole.Heal:
                    color = Plugin.ColorHeal.Value;
                    spec.Text = "+" + Format(d.Value);
                    spec.SizeShare = 0.9f;
                    spec.Target = FindTarget(raw.Pos, false);
                    if (spec.Target != null) spec.World = spec.Target.GetTopPoint();
                    break;
                case NumberRole.Blocked:
                    color = Plugin.ColorBlocked.Value;
                    spec.Text = Localize("$msg_blocked") + ": " + Format(d.Value);
                    spec.SizeShare = Plugin.WordSize.Value;
                    spec.Target = FindTarget(raw.Pos, false);
                    break;
                case NumberRole.TooHard:
                    color = Plugin.ColorTooHard.Value;
                    spec.Text = Word(Localize("$msg_toohard"));
                    spec.SizeShare = Plugin.WordSize.Value;
                    break;
                default:
                    color = d.Role == NumberRole.Bonus ? Plugin.CritTop.Value : Plugin.ColorWord.Value;
                    spec.Text = Word(Localize(raw.Text));
                    spec.SizeShare = Plugin.WordSize.Value * (d.Role == NumberRole.Bonus ? 1.3f : 1f);
                    spec.Target = FindTarget(raw.Pos, !raw.MySelf);
                    break;
            }
            spec.Top = color;
            spec.Bottom = Plugin.Gradient.Value ? Darker(color) : color;
            NumberView.Spawn(spec);
        }

        private static string Localize(string text)
        {
            var loc = Localization.instance;
            return loc == null ? text : loc.Localize(text);
        }

        private static string Word(string text)
        {
            // Upper-casing happens only with WordsUpper on. When Turkish is selected, Turkish
            // rules are used so dotted and dotless i map correctly.
            if (!Plugin.WordsUpper.Value || string.IsNullOrEmpty(text)) return text;
            var loc = Localization.instance;
            if (loc != null && loc.GetSelectedLanguage() == "Turkish")
            {
                // Created lazily and cached for later calls.
                _turkish ??= new CultureInfo("tr-TR");
                return text.ToUpper(_turkish);
            }
            return text.ToUpperInvariant();
        }

        private static CultureInfo _turkish;

        internal static Color ElementColor(int kind)
        {
            // Kinds 1–6 map to element colours; 0 and any other value map to physical.
            switch (kind)
            {
                case 1: return Plugin.ColorFire.Value;
                case 2: return Plugin.ColorFrost.Value;
                case 3: return Plugin.ColorLightning.Value;
                case 4: return Plugin.ColorPoison.Value;
                case 5: return Plugin.ColorSpirit.Value;
                case 6: return Plugin.ColorBleed.Value;
                default: return Plugin.ColorPhysical.Value;
            }
        }

        private static Color GradeColor(int kind, int grade)
        {
            // Weak physical hits take the weak colour; weak elemental hits keep the element
            // colour.
            var color = Plugin.ElementColors.Value ? ElementColor(kind) : Plugin.ColorPhysical.Value;
            if (kind == 0 && grade == GradeWeak) color = Plugin.ColorWeak.Value;
            // Fading toward the resisted colour by the grade of resistance.
            float fade = Mathf.Clamp01(GradeFade[Mathf.Clamp(grade, 0, GradeFade.Length - 1)] * Plugin.ResistFade.Value / 0.6f);
            if (fade > 0f) { var a = color.a; color = Color.Lerp(color, Plugin.ColorResisted.Value, fade); color.a = a * Mathf.Lerp(1f, 0.75f, fade); }
            return color;
        }

        internal static Color Darker(Color color)
        {
            // Scales RGB by 0.72 and keeps alpha; this is the lower colour of a gradient.
            return new Color(color.r * 0.72f, color.g * 0.72f, color.b * 0.72f, color.a);
        }

        private static Character FindTarget(Vector3 point, bool notLocalPlayer)
        {
            // Picks the character whose foot-to-top segment is nearest the point, within max(1.5,
            // half height + 1). A 2-tall character allows 2; a 0.3-tall one counts as 0.5 and
            // allows 1.5. Returns null when no character is close enough.
            Character best = null;
            float bestDistance = float.MaxValue;
            var self = Player.m_localPlayer;
            var characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                var character = characters[i];
                if (character == null || notLocalPlayer && character == self) continue;
                var low = character.transform.position;
                var high = character.GetTopPoint();
                var height = Mathf.Max(high.y - low.y, 0.5f);
                var tolerance = Mathf.Max(1.5f, height * 0.5f + 1f);
                var distance = DistanceToSegment(point, low, high);
                if (distance <= tolerance && distance < bestDistance) { bestDistance = distance; best = character; }
            }
            return best;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Projects p onto a–b with t clamped to 0–1. A near-zero segment collapses to point a.
            var ab = b - a;
            var lengthSquared = ab.sqrMagnitude;
            var t = lengthSquared > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSquared) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        internal static string Format(float value)
        {
            // Dot or Space separators make the decimal mark a comma, and negatives show as 0. With
            // Abbreviate, 12345 gives 12.3K, 250000 gives 250K and 1500000 gives 1.5M.
            var sep = Plugin.Separator.Value;
            var point = sep is Thousands.Dot or Thousands.Space ? "," : ".";
            if (value < 0f) value = 0f;
            if (Plugin.Abbreviate.Value && value >= 10000f)
            {
                string suffix; float n;
                if (value >= 1e9f) { n = value / 1e9f; suffix = "B"; }
                else if (value >= 1e6f) { n = value / 1e6f; suffix = "M"; }
                else { n = value / 1000f; suffix = "K"; }
                var s = n >= 100f ? Mathf.Round(n).ToString("0", CultureInfo.InvariantCulture) : n.ToString("0.#", CultureInfo.InvariantCulture);
                return s.Replace(".", point) + suffix;
            }
            // Values under 1, or under 10 with SmallDecimals, keep one decimal unless it rounds to
            // .0. So 0.46 gives 0.5, while 3.04 falls through and gives 3.
            if (value > 0f && (value < 1f || (Plugin.SmallDecimals.Value && value < 10f)))
            {
                var tenth = Mathf.Round(value * 10f) / 10f;
                if (Mathf.Abs(tenth - Mathf.Round(tenth)) > 0.01f)
                    return tenth.ToString("0.0", CultureInfo.InvariantCulture).Replace(".", point);
            }
            // Halves round away from zero, so 2.5 gives 3.
            var rounded = (long)Math.Round(value, MidpointRounding.AwayFromZero);
            var integer = rounded.ToString(CultureInfo.InvariantCulture);
            if (sep == Thousands.None || integer.Length <= 3) return integer;
            var mark = sep switch { Thousands.Dot => '.', Thousands.Comma => ',', _ => ' ' };
            var groups = new StringBuilder(integer.Length + integer.Length / 3);
            for (int i = 0; i < integer.Length; i++)
            {
                // A mark goes wherever the remaining digit count is a multiple of three, so
                // 1234567 with Comma gives 1,234,567.
                if (i > 0 && (integer.Length - i) % 3 == 0) groups.Append(mark);
                groups.Append(integer[i]);
            }
            return groups.ToString();
        }
    }
}
