/*
 * Loads the mod's settings, sets up its Harmony patches and drives its per-frame work through
 * Unity's callbacks. Awake runs in a fixed order: the logger, a one-time check of the config file,
 * binding every entry, an optional copy of old camera settings, the change hook, the patches, the
 * canvas hook and finally Ready. The static ConfigEntry fields it fills are the state other
 * classes read, and they stay null until Awake has bound them. Each frame, Update and LateUpdate
 * tick the hit effects, and the canvas callback flushes and lays out the damage numbers and the
 * combo counter. OnDestroy removes the hooks and the patches again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneVia
{
    // The mod's own combat feel: hits you land, blocks and parries on your screen,
    // as in action RPGs. Camera shake, a short hit stop whose only job is to stop
    // the animation, halting the target for a moment, then four effects: a flash
    // on the creature your hit lands on, a screen pulse, a nicer kill and stagger,
    // and a short burst of motion blur on heavy hits and kills. Only on your
    // screen: damage, game time and other players are never changed.
    // Damage numbers: big critical hits, heavy hits, rune shield and more, as
    // action RPG style pop ups, with Path of Valheiman's element colors.
    //
    // Path of Valheiman's numbers (every element, critical hit and resistance)
    // are read in full and drawn in this mod's style: size, color, font and motion.
    [BepInPlugin(Guid, "TelneVia", Version)]
    [BepInDependency(ValheimanGuid, BepInDependency.DependencyFlags.SoftDependency)]
    // Works next to HP Barheim: when its damage numbers are on, they are
    // hidden, so no number shows twice; its bars stay.
    [BepInDependency(BarheimGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DranezaFixesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony id. Changing it also changes
        /// which patches UnpatchAll removes in OnDestroy.
        /// </summary>
        public const string Guid = "draneza.combatfeel";
        /// <summary>
        /// Used in the plugin attribute and in the ready message that Awake logs.
        /// </summary>
        public const string Version = "1.0.1";

        /// <summary>
        /// The next three ids appear only in soft dependency attributes. BepInEx loads those
        /// plugins first when they are installed and starts this one without them when they are
        /// not.
        /// </summary>
        internal const string ValheimanGuid = "treextr.pathofvalheiman";
        internal const string BarheimGuid = "DarthVladi.HPBarheim";
        internal const string DranezaFixesGuid = "pathofbumin.fixes";
        /// <summary>
        /// This id is not a dependency. It is only used to build the file name of the older camera
        /// plugin's config, which CopyCameraSettings reads.
        /// </summary>
        internal const string CameraGuid = "draneza.camera";

        /// <summary>
        /// Each name must match, letter for letter, both a key in DranezaCamera's "[06 - Impact]"
        /// section and a key bound in BindAll. Renaming either side silently stops that value from
        /// being carried over. Keys not listed here, such as "Arrow and bolt hit shake", always
        /// start at their defaults.
        /// </summary>
        private static readonly string[] MovedKeys =
        {
            "Impact shake strength", "Melee hit shake", "Block shake", "Parry shake",
            "Melee hit zoom punch", "Hit stop", "Hit stop on the target",
            "Extra hit stop on heavy hits", "Directional hit kick",
            "Directional hit kick strength", "Heavy hit screen pulse",
            "Screen pulse edge darkening", "Screen pulse color split",
            "Kill and stagger effect", "Kill effect strength", "Stagger effect strength"
        };

        /// <summary>
        /// Awake sets this first, because CopyCameraSettings and PatchMethod write through it. It
        /// is null before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The live plugin object, assigned in Awake. Nothing in this class clears it again when
        /// the plugin is destroyed.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Public, so other code can check whether setup has finished. Awake sets it only after
        /// binding, the copy and all four Apply calls, so an exception earlier in Awake leaves it
        /// false.
        /// </summary>
        public static bool Ready;

        // General
        internal static ConfigEntry<bool> Enabled;

        // Camera shake
        internal static ConfigEntry<float> ImpactStrength;
        /// <summary>
        /// Like every ConfigEntry field here, this is null until BindAll runs in Awake. Code that
        /// reads Value before then throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<float> MeleeShake;
        internal static ConfigEntry<float> RangedShake;
        internal static ConfigEntry<float> BlockShake;
        internal static ConfigEntry<float> ParryShake;
        internal static ConfigEntry<float> MeleePunch;
        internal static ConfigEntry<bool> DirectionalKick;
        internal static ConfigEntry<float> DirectionalKickStrength;
        internal static ConfigEntry<float> FirstPersonShare;
        internal static ConfigEntry<bool> FollowGameShake;

        // Hit stop: a short animation-only freeze on the target (and on yourself)
        internal static ConfigEntry<bool> HitStop;
        /// <summary>
        /// The three hit stop times are in seconds. Their ranges in BindAll cap them at 0.2, 0.1
        /// and 0.15.
        /// </summary>
        internal static ConfigEntry<float> HitStopTarget;
        internal static ConfigEntry<float> HitStopHeavy;
        internal static ConfigEntry<float> HitStopCrit;

        // Hit flash
        internal static ConfigEntry<bool> FlashOn;
        /// <summary>
        /// An enum entry. Its member name appears in the ready log line through ToString.
        /// </summary>
        internal static ConfigEntry<FlashStyle> FlashKind;
        internal static ConfigEntry<Color> FlashColor;
        internal static ConfigEntry<Color> FlashCritColor;
        internal static ConfigEntry<bool> FlashElement;
        internal static ConfigEntry<float> FlashStrength;
        internal static ConfigEntry<float> FlashTime;
        internal static ConfigEntry<bool> FlashRanged;
        internal static ConfigEntry<bool> FlashPlayers;

        // Screen effects
        internal static ConfigEntry<bool> ScreenPulse;
        internal static ConfigEntry<float> VignettePulse;
        internal static ConfigEntry<float> ColorSplitPulse;
        internal static ConfigEntry<float> BlurBurst;
        internal static ConfigEntry<float> KillFade;
        internal static ConfigEntry<bool> KillStagger;
        internal static ConfigEntry<float> KillStrength;
        internal static ConfigEntry<float> StaggerStrength;

        // Damage numbers
        internal static ConfigEntry<bool> NumbersOn;
        internal static ConfigEntry<bool> HideBarheim;
        internal static ConfigEntry<ElementParts> Parts;
        internal static ConfigEntry<bool> ShowTaken;
        internal static ConfigEntry<bool> ShowHeals;
        internal static ConfigEntry<bool> ShowBlocked;
        internal static ConfigEntry<bool> ShowWords;
        internal static ConfigEntry<bool> ShowTooHard;
        internal static ConfigEntry<bool> ShowShield;
        internal static ConfigEntry<bool> ShowZero;

        // Numbers
        internal static ConfigEntry<bool> Abbreviate;
        /// <summary>
        /// The enum entries of this class (ElementParts, Thousands, TextEffect, NumberMotion,
        /// CritMotion, FlashStyle) are written to the file by member name. A renamed member
        /// therefore no longer matches a value already saved.
        /// </summary>
        internal static ConfigEntry<Thousands> Separator;
        internal static ConfigEntry<bool> SmallDecimals;
        /// <summary>
        /// Integer entries build their own AcceptableValueRange&lt;int&gt; in BindAll, because the
        /// Range helper only makes float ranges.
        /// </summary>
        internal static ConfigEntry<int> MaxNumbers;
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<bool> HideInMenus;

        // Number style
        internal static ConfigEntry<string> Font;
        /// <summary>
        /// The font entries hold plain font name strings. Their allowed values come from
        /// NumberFonts.Choices at the moment BindAll runs.
        /// </summary>
        internal static ConfigEntry<string> CritFont;
        internal static ConfigEntry<string> WordFont;
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<float> CritSize;
        internal static ConfigEntry<float> HeavySize;
        internal static ConfigEntry<float> HeavyThreshold;
        internal static ConfigEntry<float> KillSize;
        internal static ConfigEntry<float> TakenSize;
        internal static ConfigEntry<float> WordSize;
        internal static ConfigEntry<float> FarSize;
        internal static ConfigEntry<bool> Bold;
        internal static ConfigEntry<bool> CritItalic;
        internal static ConfigEntry<float> Spacing;
        internal static ConfigEntry<float> OutlineWidth;
        internal static ConfigEntry<float> CritOutlineWidth;
        internal static ConfigEntry<TextEffect> Effect;
        internal static ConfigEntry<TextEffect> CritEffect;
        internal static ConfigEntry<float> ShadowOffset;
        internal static ConfigEntry<float> GlowSize;
        internal static ConfigEntry<string> CritPrefix;
        internal static ConfigEntry<string> CritSuffix;
        internal static ConfigEntry<string> KillSuffix;
        internal static ConfigEntry<bool> WordsUpper;

        // Colors
        internal static ConfigEntry<bool> ElementColors;
        internal static ConfigEntry<Color> ColorPhysical;
        internal static ConfigEntry<Color> ColorFire;
        internal static ConfigEntry<Color> ColorFrost;
        internal static ConfigEntry<Color> ColorLightning;
        internal static ConfigEntry<Color> ColorPoison;
        internal static ConfigEntry<Color> ColorSpirit;
        internal static ConfigEntry<Color> ColorBleed;
        internal static ConfigEntry<Color> ColorWeak;
        internal static ConfigEntry<float> ResistFade;
        internal static ConfigEntry<Color> ColorResisted;
        internal static ConfigEntry<Color> CritTop;
        internal static ConfigEntry<Color> CritBottom;
        internal static ConfigEntry<bool> CritElement;
        internal static ConfigEntry<Color> ColorHeavy;
        internal static ConfigEntry<Color> ColorKill;
        internal static ConfigEntry<Color> ColorTaken;
        internal static ConfigEntry<Color> ColorHeal;
        internal static ConfigEntry<Color> ColorBlocked;
        internal static ConfigEntry<Color> ColorShield;
        internal static ConfigEntry<Color> ColorWord;
        internal static ConfigEntry<Color> ColorTooHard;
        internal static ConfigEntry<Color> ColorOutline;
        internal static ConfigEntry<Color> ColorCritOutline;
        internal static ConfigEntry<Color> ColorEffect;
        internal static ConfigEntry<bool> Gradient;

        // Motion
        internal static ConfigEntry<NumberMotion> Motion;
        internal static ConfigEntry<CritMotion> CritMove;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> CritDuration;
        internal static ConfigEntry<float> Rise;
        internal static ConfigEntry<float> Drift;
        internal static ConfigEntry<float> Pop;
        internal static ConfigEntry<float> CritShake;
        internal static ConfigEntry<float> CritTilt;
        internal static ConfigEntry<float> FadeShare;
        internal static ConfigEntry<bool> FollowTarget;
        internal static ConfigEntry<bool> AvoidOverlap;
        internal static ConfigEntry<float> StartHeight;

        // Combo counter
        internal static ConfigEntry<bool> ComboOn;
        /// <summary>
        /// ComboWindow and ComboMin together decide when the counter appears and when it ends. With
        /// the defaults it shows on the third hit in a row and ends 2.5 seconds after the last hit.
        /// </summary>
        internal static ConfigEntry<float> ComboWindow;
        internal static ConfigEntry<int> ComboMin;
        internal static ConfigEntry<float> ComboX;
        internal static ConfigEntry<float> ComboY;
        internal static ConfigEntry<float> ComboSize;
        internal static ConfigEntry<Color> ComboColor;
        internal static ConfigEntry<Color> ComboTotalColor;
        internal static ConfigEntry<bool> ComboTotal;
        internal static ConfigEntry<string> ComboLabel;

        /// <summary>
        /// Starts at 3000 and drops by one with every Bind call. The first setting gets 3000, the
        /// second 2999 and so on, so settings keep their bind order in the settings list.
        /// </summary>
        private int _order = 3000;
        /// <summary>
        /// Kept so that OnDestroy can unpatch. It stays null if Awake stops before the Harmony
        /// instance is created.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Runs once when BepInEx creates the plugin. An exception thrown here skips every later
        /// step, so Ready stays false and no patches or hooks are added after that point.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // New named sections: if this config file has none yet, the old
            // DranezaCamera hit feel settings are carried over once, and kept for
            // anyone who still runs both.
            bool freshConfig = !File.Exists(Config.ConfigFilePath) ||
                File.ReadAllText(Config.ConfigFilePath).IndexOf(
                    "[10 - Combo Counter]", StringComparison.Ordinal) < 0;

            // The freshness test above reads the file before BindAll, so it sees the file as it
            // was on disk at start. Any file without the Combo Counter header text counts as
            // fresh, even one that already holds other sections. In that file, the moved keys are
            // then overwritten with the old camera values.
            BindAll();
            if (freshConfig)
            {
                // Must run after BindAll, because it writes into the entries that BindAll created.
                // Called earlier, Config would hold no entries to match and nothing would be
                // copied.
                CopyCameraSettings();
            }

            // Hooked only after the copy, so the values set by CopyCameraSettings never reach
            // OnSettingChanged.
            Config.SettingChanged += OnSettingChanged;

            // The plugin Guid doubles as the Harmony id, and UnpatchAll(Guid) relies on it. All four
            // patch sets share this instance, so OnDestroy removes them together.
            _harmony = new Harmony(Guid);
            CameraFeel.Apply(_harmony);
            Impact.Apply(_harmony);
            Numbers.Apply(_harmony);
            ShieldNumbers.Apply(_harmony);

            // A static Unity event whose handler runs once per frame before canvases are drawn. It
            // is removed in OnDestroy, because the event outlives this object.
            Canvas.willRenderCanvases += OnWillRenderCanvases;

            // Ready only turns true once binding, the copy and all patches are done. It is never
            // set back to false.
            Ready = true;
            // When the flash is on, the message prints FlashKind's enum name; otherwise it prints
            // "off".
            Log.LogInfo("TelneVia " + Version + " is ready. Damage numbers " +
                (NumbersOn.Value ? "on" : "off") + ", hit flash " +
                (FlashOn.Value ? FlashKind.Value.ToString() : "off") +
                ", hit stop " + (HitStop.Value ? "on" : "off") + ".");
        }

        /// <summary>
        /// Does not look at e. A change to any key, even a camera shake value, calls all three
        /// MarkDirty methods.
        /// </summary>
        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            NumberFonts.MarkDirty();
            NumberView.MarkDirty();
            Combo.MarkDirty();
        }

        private void OnDestroy()
        {
            // Removed first, so no flush or layout runs against the parts that are stopped below.
            Canvas.willRenderCanvases -= OnWillRenderCanvases;

            // Teardown order: the hit effects first, then the number view and numbers, then the
            // Harmony patches last.
            Impact.ReleaseAll();
            HitFlash.ReleaseAll();
            // Written with the namespace because, inside Plugin, the plain name ScreenPulse means
            // the ConfigEntry field of that name, not the class.
            TelneVia.ScreenPulse.Stop();

            NumberView.Shutdown();
            Numbers.Stop();

            // Null when Awake threw before the Harmony instance was made.
            if (_harmony != null)
            {
                // Removes only the patches registered under this plugin's id. Other mods' patches
                // on the same game methods stay in place.
                _harmony.UnpatchAll(Guid);
            }
        }

        private void Update()
        {
            // Impact gets scaled time, so it slows down with Time.timeScale and stands still when
            // the time scale is 0.
            Impact.Update(Time.deltaTime);

            // The pulse gets unscaled time, so it keeps fading even when the time scale is 0. The
            // namespace prefix picks the class over the field of the same name.
            TelneVia.ScreenPulse.Update(Time.unscaledDeltaTime);
        }

        private void LateUpdate()
        {
            // Runs in LateUpdate, after the frame's Update calls and animation, and uses scaled
            // time like Impact.
            HitFlash.LateTick(Time.deltaTime);
        }

        /// <summary>
        /// The try keeps an exception from escaping into Unity's canvas callback, and
        /// NumberView.Fail receives it. An exception from Flush skips both layouts for that frame,
        /// and one from NumberView.Layout skips Combo.Layout.
        /// </summary>
        private static void OnWillRenderCanvases()
        {
            try
            {
                Numbers.Flush();
                NumberView.Layout();
                Combo.Layout();
            }
            catch (Exception e)
            {
                NumberView.Fail(e);
            }
        }

        // ---------------------------------------------------------------
        private void CopyCameraSettings()
        {
            // The older plugin's file sits in BepInEx's config folder and is named after its id.
            string oldPath = Path.Combine(Paths.ConfigPath, CameraGuid + ".cfg");
            var old = new Dictionary<string, string>();
            try
            {
                // A missing old file is a normal case: nothing is copied, nothing is logged and
                // the config is not saved.
                if (!File.Exists(oldPath))
                {
                    return;
                }
                // True only between the "[06 - Impact]" header and the next header line. Keys in
                // other sections are ignored, even when their names match.
                bool inSection = false;
                foreach (string raw in File.ReadAllLines(oldPath))
                {
                    string line = raw.Trim();
                    // Lines are trimmed before any test, so indented headers, comments and keys
                    // are still recognized.
                    if (line.StartsWith("["))
                    {
                        inSection = line == "[06 - Impact]";
                        continue;
                    }
                    // BepInEx config files hold descriptions and defaults as lines starting with
                    // '#', so those lines never become keys.
                    if (!inSection || line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    // Splits at the first '='. For example, "Hit stop = 0.1" gives the key "Hit
                    // stop" and the value "0.1". A line that starts with '=' or has no '=' is
                    // skipped, and a key seen twice keeps its last value.
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        old[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception e)
            {
                // Any read error ends the copy before a single value is set, so the bound defaults
                // stay as they are.
                Log.LogWarning("Could not read the old DranezaCamera hit feel settings from " +
                    oldPath + ": " + e.Message);
                return;
            }
            // A missing or comment-only "[06 - Impact]" section leaves the map empty. In that case
            // neither Save nor the log line runs.
            if (old.Count == 0)
            {
                return;
            }

            int moved = 0;
            // Entries are collected into a list first, so the loop that sets values does not walk
            // Config itself.
            var entries = new List<ConfigEntryBase>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in Config)
            {
                entries.Add(pair.Value);
            }
            foreach (ConfigEntryBase entry in entries)
            {
                // Keys are matched by name alone and sections are ignored. The old values all sat
                // in one section, while the new keys live in sections 02, 03 and 05.
                if (Array.IndexOf(MovedKeys, entry.Definition.Key) < 0)
                {
                    continue;
                }
                string value;
                // A moved key that the old file lacks keeps the default just bound.
                if (!old.TryGetValue(entry.Definition.Key, out value))
                {
                    continue;
                }
                try
                {
                    // The text is parsed with this entry's type converter. A value that fails to
                    // parse is skipped silently and not counted in moved.
                    entry.SetSerializedValue(value);
                    moved++;
                }
                catch (Exception)
                {
                }
            }
            // Saves even when moved is 0. Saving writes the Combo Counter header, so later starts
            // find it and never copy again. Example: the old section holds "Hit stop" and "Arrow
            // and bolt hit shake". Only the first is in MovedKeys, so moved ends at 1.
            Config.Save();
            Log.LogInfo("Took " + moved + " hit feel settings over from DranezaCamera's 06 - Impact.");
        }

        // ---------------------------------------------------------------
        private ConfigEntry<T> Bind<T>(string section, string key, T value,
            string description, AcceptableValueBase range)
        {
            // The attributes object carries the display order. ConfigDescription bundles it with
            // the description text and the optional range, which may be null.
            var cm = new ConfigurationManagerAttributes();
            cm.Order = _order--;
            return Config.Bind<T>(section, key, value,
                new ConfigDescription(description, range, cm));
        }

        /// <summary>
        /// Overload for entries without a range, such as the bools, colors, enums and free text
        /// strings.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description)
        {
            return Bind<T>(section, key, value, description, null);
        }

        /// <summary>
        /// Float-only helper. Integer entries construct AcceptableValueRange&lt;int&gt; themselves.
        /// </summary>
        private static AcceptableValueRange<float> Range(float min, float max)
        {
            return new AcceptableValueRange<float>(min, max);
        }

        /// <summary>
        /// Bind order is display order through _order. The section name "10 - Combo Counter" must
        /// stay exactly as it is: Awake's freshness test searches for it, and renaming it makes
        /// every start count as fresh, copying the old camera values over the user's own each time.
        /// </summary>
        private void BindAll()
        {
            // --- 01 General ---
            Enabled = Bind("01 - General", "Enabled", true,
                "Turns the whole mod on or off. Everything here is only on your screen: " +
                "damage, game time and other players are never changed.");

            // --- 02 Camera shake ---
            ImpactStrength = Bind("02 - Camera Shake", "Impact shake strength", 1.0f,
                "Scales all the shakes and kicks below. 0: no hit, block or parry shake. " +
                "Damage you take still shakes the camera as in Valheim.",
                Range(0f, 3f));
            // In MovedKeys. It must keep this exact name to receive the older plugin's value.
            MeleeShake = Bind("02 - Camera Shake", "Melee hit shake", 0.6f,
                "Camera shake when your melee hit lands. Two-handed weapons, secondary " +
                "attacks and harder hits shake more.",
                Range(0f, 2f));
            // Not in MovedKeys, so this entry always starts at its default.
            RangedShake = Bind("02 - Camera Shake", "Arrow and bolt hit shake", 0.5f,
                "A light camera shake when your arrow, bolt or spell hits a creature. 0: off.",
                Range(0f, 2f));
            // Block, parry and the zoom punch below are all in MovedKeys under these exact names.
            BlockShake = Bind("02 - Camera Shake", "Block shake", 1.0f,
                "Camera shake when you block a hit with a shield or weapon, and a " +
                "stronger one when the hit breaks your guard.",
                Range(0f, 2f));
            ParryShake = Bind("02 - Camera Shake", "Parry shake", 1.0f,
                "Camera shake when you parry (block just as the hit comes).",
                Range(0f, 2f));
            MeleePunch = Bind("02 - Camera Shake", "Melee hit zoom punch", 0.497f,
                "Degrees the view zooms in for a moment when your melee hit lands or " +
                "you parry. Harder hits and critical hits zoom more. 0: off.",
                Range(0f, 6f));
            // Both directional kick keys are in MovedKeys.
            DirectionalKick = Bind("02 - Camera Shake", "Directional hit kick", false,
                "The view leans a little toward where your melee hit lands, and is " +
                "pushed back away from a hit you block.");
            DirectionalKickStrength = Bind("02 - Camera Shake", "Directional hit kick strength", 1.2f,
                "Degrees of the directional kick. Harder hits kick more.",
                Range(0f, 4f));
            // Neither this entry nor the game shake follow setting below is in MovedKeys, so both
            // start at their defaults.
            FirstPersonShare = Bind("02 - Camera Shake", "First person share", 0.6f,
                "Share of the shake, kick and zoom punch used while DranezaCamera shows " +
                "first person, where the same shake feels stronger.",
                Range(0f, 1.5f));
            FollowGameShake = Bind("02 - Camera Shake", "Follow game camera shake setting", false,
                "With Camera shake turned off in Valheim's settings, the shakes and kicks " +
                "here stay off too; the zoom punch stays.");

            // --- 03 Hit stop ---
            HitStop = Bind("03 - Hit Stop", "Hit stop", true,
                "When your hit lands, the target's animation nearly stops for a moment, " +
                "and on heavy hits yours too. Only on your screen; game time, damage and " +
                "other players are not changed.");
            // This entry and the heavy hit extra are in MovedKeys. The critical hit extra below is
            // not, so it starts at its default.
            HitStopTarget = Bind("03 - Hit Stop", "Hit stop on the target", 0.07f,
                "Seconds the target's animation holds on a hit. Harder hits and sneak " +
                "attacks hold longer, arrows and bolts shorter.",
                Range(0f, 0.2f));
            HitStopHeavy = Bind("03 - Hit Stop", "Extra hit stop on heavy hits", 0.04f,
                "Seconds added to your own short freeze on heavy hits, sneak attacks and kills.",
                Range(0f, 0.1f));
            HitStopCrit = Bind("03 - Hit Stop", "Extra hit stop on critical hits", 0.05f,
                "Seconds the target holds a little longer on a critical hit " +
                "(Path of Valheiman critical hits and sneak attacks).",
                Range(0f, 0.15f));

            // --- 04 Hit flash ---
            FlashOn = Bind("04 - Hit Flash", "Hit flash", true,
                "A creature your hit lands on lights up for a moment, so every hit reads at once.");
            // The chosen member name is what Awake's ready log prints when the flash is on.
            FlashKind = Bind("04 - Hit Flash", "Flash style", FlashStyle.Brighten,
                "Brighten: the creature's own colors light up (its shader's brightness and " +
                "glow). Overlay: a bright layer is drawn over the creature. Both: the two " +
                "together. The log says once which one this game can draw; if you see no " +
                "flash, try another style.");
            FlashColor = Bind("04 - Hit Flash", "Flash color", new Color(1f, 1f, 1f, 1f),
                "Color of the flash on a normal hit.");
            FlashCritColor = Bind("04 - Hit Flash", "Critical flash color", new Color(1f, 0.78f, 0.2f, 1f),
                "Color of the flash on a critical hit or sneak attack.");
            FlashElement = Bind("04 - Hit Flash", "Element colored flash", true,
                "Hits that are mostly fire, frost, lightning, poison or spirit flash in that element's number color.");
            FlashStrength = Bind("04 - Hit Flash", "Flash strength", 0.8f,
                "How bright the flash is. Harder hits flash brighter.",
                Range(0.1f, 2f));
            FlashTime = Bind("04 - Hit Flash", "Flash time", 0.115f,
                "Seconds the flash takes to fade.",
                Range(0.04f, 0.5f));
            FlashRanged = Bind("04 - Hit Flash", "Flash on arrow and bolt hits", true,
                "Arrows, bolts and spells make the creature flash too.");
            FlashPlayers = Bind("04 - Hit Flash", "Flash on players", false,
                "Other players you hit (PvP) flash too.");

            // --- 05 Screen effects ---
            ScreenPulse = Bind("05 - Screen Effects", "Heavy hit screen pulse", true,
                "On heavy hits, critical hits, parries, kills and staggers, the screen edges " +
                "darken and the colors split lightly for a moment.");
            // Edge darkening and color split are both in MovedKeys. The motion blur and kill color
            // fade entries after them are not.
            VignettePulse = Bind("05 - Screen Effects", "Screen pulse edge darkening", 0.2f,
                "How much the screen edges darken. 0: off.",
                Range(0f, 0.6f));
            ColorSplitPulse = Bind("05 - Screen Effects", "Screen pulse color split", 0.15f,
                "How much the colors split at the screen edges. 0: off.",
                Range(0f, 1f));
            BlurBurst = Bind("05 - Screen Effects", "Heavy hit motion blur", 0.5f,
                "A short burst of motion blur on heavy hits and kills, so the shake smears " +
                "for a moment. 0: off.",
                Range(0f, 1f));
            KillFade = Bind("05 - Screen Effects", "Kill color fade", 0.35f,
                "The colors drain for a moment when your hit kills a creature. Needs the " +
                "game's color grading, which is on in Valheim. 0: off.",
                Range(0f, 1f));
            // These three keys are carried over from DranezaCamera, so keep their names as they
            // are.
            KillStagger = Bind("05 - Screen Effects", "Kill and stagger effect", true,
                "A stronger shake, zoom punch, flash and screen pulse when your hit kills " +
                "or staggers a creature.");
            KillStrength = Bind("05 - Screen Effects", "Kill effect strength", 1.0f,
                "Scales the kill effect. 0: off.", Range(0f, 2f));
            StaggerStrength = Bind("05 - Screen Effects", "Stagger effect strength", 1.0f,
                "Scales the stagger effect. 0: off.", Range(0f, 2f));

            // --- 06 Damage numbers ---
            NumbersOn = Bind("06 - Damage Numbers", "Damage numbers", true,
                "Draws damage numbers in this mod's style instead of Valheim's: big " +
                "critical hits, element colors, kills, heals, rune shield and more. " +
                "Path of Valheiman's numbers (elements, critical hits, resistances) are " +
                "read in full. Off: the game's numbers (or HP Barheim's).");
            HideBarheim = Bind("06 - Damage Numbers", "Hide HP Barheim numbers", true,
                "While these damage numbers are on, HP Barheim's own damage numbers are " +
                "hidden, so no number shows twice. Its bars stay.");
            // Stored by enum member name. Total is the default, so one number per hit is shown
            // unless the user picks otherwise.
            Parts = Bind("06 - Damage Numbers", "Element parts", ElementParts.Total,
                "Path of Valheiman splits one hit into a number per element. Separate: " +
                "each part flies on its own. Total: one number with the whole hit, in the " +
                "color of its biggest part. TotalWithParts: the total, with the colored " +
                "parts small under it.");
            ShowTaken = Bind("06 - Damage Numbers", "Show damage you take", true,
                "Numbers for damage that hits you.");
            ShowHeals = Bind("06 - Damage Numbers", "Show heals", true,
                "Green numbers when health comes back.");
            ShowBlocked = Bind("06 - Damage Numbers", "Show blocked damage", true,
                "A number for damage your block stopped.");
            ShowWords = Bind("06 - Damage Numbers", "Show combat words", true,
                "Words Path of Valheiman shows on hits, such as evade or glancing blows.");
            ShowTooHard = Bind("06 - Damage Numbers", "Show too hard", true,
                "The game's word when your tool or weapon is too weak for a tree or rock.");
            ShowShield = Bind("06 - Damage Numbers", "Show rune shield absorbed", true,
                "Damage that Path of Valheiman's rune shield takes off a hit on you shows " +
                "as its own number in the rune shield color.");
            ShowZero = Bind("06 - Damage Numbers", "Show zero damage", false,
                "Numbers of 0 (fully resisted hits) are shown too.");

            Abbreviate = Bind("06 - Damage Numbers", "Short big numbers", true,
                "10 000 and more show short, as 12.5K or 1.2M.");
            // The default Dot, together with the "!" critical suffix, gives the "1.500!" example
            // in the suffix description. Changing either default leaves that text out of date.
            Separator = Bind("06 - Damage Numbers", "Thousands separator", Thousands.Dot,
                "How 1500 is written: None 1500, Comma 1,500, Dot 1.500, Space 1 500.");
            SmallDecimals = Bind("06 - Damage Numbers", "Decimals under 10", true,
                "Numbers under 10 keep one decimal, as 4.5. Off: all numbers are whole.");
            // Integer range built directly, since Range only returns float ranges.
            MaxNumbers = Bind("06 - Damage Numbers", "Max numbers on screen", 60,
                "The oldest number goes when this many are showing.",
                new AcceptableValueRange<int>(10, 200));
            MaxDistance = Bind("06 - Damage Numbers", "Max distance", 70.076f,
                "Meters from the camera numbers still show.", Range(5f, 80f));
            HideInMenus = Bind("06 - Damage Numbers", "Hide in menus", true,
                "Numbers hide while the inventory, map or menu is open.");

            // --- 07 Number style ---
            string[] fonts = NumberFonts.Choices();
            // fontListSame puts NumberFonts.Same in front of the real choices, so "Same", the
            // default of the critical and word font entries, is one of their allowed values. The
            // main Font list leaves it out, so Font always names a real choice.
            var fontList = new AcceptableValueList<string>(fonts);
            var fontListWithSame = new List<string> { NumberFonts.Same };
            fontListWithSame.AddRange(fonts);
            var fontListSame = new AcceptableValueList<string>(fontListWithSame.ToArray());
            // The default is picked by NumberFonts.Default from the same choices array that fills
            // the allowed list.
            Font = Bind("07 - Number Style", "Font", NumberFonts.Default(fonts),
                "Font of the numbers. Valheim fonts come from the game; the others are " +
                "fonts on this computer or .ttf/.otf files in this mod's fonts folder. " +
                "Letters a font lacks come from the game's font.", fontList);
            CritFont = Bind("07 - Number Style", "Critical hit font", NumberFonts.Same,
                "Font of critical hit numbers. Same: the font above.", fontListSame);
            WordFont = Bind("07 - Number Style", "Word font", NumberFonts.Same,
                "Font of combat words, too hard and blocked. Same: the font above.", fontListSame);
            Size = Bind("07 - Number Style", "Size", 30f,
                "Size of a normal number in pixels at 1080p, close to the camera.",
                Range(10f, 80f));
            // Example: with Size at 30, a critical hit number is 30 × 1.9 = 57 pixels at 1080p,
            // and a heavy hit number is 30 × 1.3 = 39 pixels.
            CritSize = Bind("07 - Number Style", "Critical hit size", 1.9f,
                "Size of a critical hit number, as a share of a normal one.",
                Range(1f, 4f));
            HeavySize = Bind("07 - Number Style", "Heavy hit size", 1.3f,
                "Size of a heavy hit number (see Heavy hit share), as a share of a normal one.",
                Range(1f, 3f));
            // Example: against a creature with 400 full health and the default 0.25, a hit of 100
            // or more counts as heavy.
            HeavyThreshold = Bind("07 - Number Style", "Heavy hit share", 0.25f,
                "A hit that takes at least this share of the creature's full health " +
                "counts as heavy: bigger, in the heavy hit color. 0: off.",
                Range(0f, 1f));
            KillSize = Bind("07 - Number Style", "Kill size", 1.5f,
                "Size of the number that kills, as a share of a normal one.",
                Range(1f, 3f));
            TakenSize = Bind("07 - Number Style", "Damage taken size", 0.9f,
                "Size of numbers for damage you take, as a share of a normal one.",
                Range(0.5f, 2f));
            WordSize = Bind("07 - Number Style", "Word size", 0.75f,
                "Size of combat words, too hard and blocked, as a share of a normal number.",
                Range(0.4f, 2f));
            // Example: with the defaults, a normal number is 30 pixels up close and 30 × 0.55 =
            // 16.5 pixels at the max distance.
            FarSize = Bind("07 - Number Style", "Size far away", 0.55f,
                "Size at the max distance, as a share of the size up close. " +
                "Numbers shrink smoothly in between.",
                Range(0.2f, 1f));
            Bold = Bind("07 - Number Style", "Bold", true,
                "Numbers are drawn bold.");
            CritItalic = Bind("07 - Number Style", "Italic critical hits", true,
                "Critical hit numbers lean forward.");
            // This range, like the start height range, reaches below 0.
            Spacing = Bind("07 - Number Style", "Letter spacing", 0f,
                "Extra space between the digits. Negative packs them tighter.",
                Range(-20f, 30f));
            OutlineWidth = Bind("07 - Number Style", "Outline width", 0.22f,
                "Width of the dark edge around each number. 0: none.",
                Range(0f, 0.5f));
            CritOutlineWidth = Bind("07 - Number Style", "Critical hit outline width", 0.3f,
                "Width of the edge around critical hit numbers.",
                Range(0f, 0.5f));
            Effect = Bind("07 - Number Style", "Effect", TextEffect.Shadow,
                "Shadow: a soft shadow below the number. Glow: a soft halo around it. None: neither.");
            CritEffect = Bind("07 - Number Style", "Critical hit effect", TextEffect.Glow,
                "Effect for critical hit numbers.");
            ShadowOffset = Bind("07 - Number Style", "Shadow distance", 0.6f,
                "How far the shadow falls below the number.",
                Range(0f, 1f));
            GlowSize = Bind("07 - Number Style", "Glow size", 0.6f,
                "How far the glow reaches around the number.",
                Range(0.1f, 1f));
            CritPrefix = Bind("07 - Number Style", "Critical hit prefix", "",
                "Text written before a critical hit number, for example a star.");
            // With this suffix and the Dot separator, a critical hit of 1500 reads "1.500!".
            CritSuffix = Bind("07 - Number Style", "Critical hit suffix", "!",
                "Text written after a critical hit number. With the default a critical hit reads 1.500!");
            KillSuffix = Bind("07 - Number Style", "Kill suffix", "",
                "Text written after the number that kills.");
            WordsUpper = Bind("07 - Number Style", "Words in capitals", true,
                "Combat words are written in capital letters.");

            // --- 08 Number colors ---
            ElementColors = Bind("08 - Number Colors", "Element colors", true,
                "Fire, frost, lightning, poison, spirit and bleed numbers of Path of " +
                "Valheiman take the colors below. Off: every hit uses the physical color.");
            ColorPhysical = Bind("08 - Number Colors", "Physical color", new Color(1f, 1f, 1f, 1f),
                "Color of a normal (physical) hit.");
            ColorFire = Bind("08 - Number Colors", "Fire color", new Color(1f, 0.54f, 0.24f, 1f),
                "Color of fire damage.");
            ColorFrost = Bind("08 - Number Colors", "Frost color", new Color(0.5f, 0.79f, 1f, 1f),
                "Color of frost damage.");
            ColorLightning = Bind("08 - Number Colors", "Lightning color", new Color(0.86f, 0.86f, 1f, 1f),
                "Color of lightning damage.");
            ColorPoison = Bind("08 - Number Colors", "Poison color", new Color(0.59f, 0.83f, 0.35f, 1f),
                "Color of poison damage.");
            ColorSpirit = Bind("08 - Number Colors", "Spirit color", new Color(0.9f, 0.97f, 1f, 1f),
                "Color of spirit damage.");
            ColorBleed = Bind("08 - Number Colors", "Bleed color", new Color(0.85f, 0.27f, 0.23f, 1f),
                "Color of Path of Valheiman's bleed damage.");
            ColorWeak = Bind("08 - Number Colors", "Weak spot color", new Color(1f, 0.92f, 0.2f, 1f),
                "Color of a physical hit the creature is weak against. Elemental weak " +
                "hits keep their element color and grow a little.");
            ResistFade = Bind("08 - Number Colors", "Resisted fade", 0.6f,
                "How much a resisted hit fades toward the resisted color. 0: not at all.",
                Range(0f, 1f));
            ColorResisted = Bind("08 - Number Colors", "Resisted color", new Color(0.55f, 0.55f, 0.55f, 1f),
                "Color resisted and immune hits fade toward.");
            CritTop = Bind("08 - Number Colors", "Critical hit color top", new Color(1f, 0.95f, 0.45f, 1f),
                "Color at the top of a critical hit number.");
            CritBottom = Bind("08 - Number Colors", "Critical hit color bottom", new Color(1f, 0.45f, 0.08f, 1f),
                "Color at the bottom of a critical hit number.");
            CritElement = Bind("08 - Number Colors", "Elemental critical hits keep their color", false,
                "A critical hit that is mostly one element keeps that element's color " +
                "(still big and with its own edge). Off: every critical hit is gold.");
            ColorHeavy = Bind("08 - Number Colors", "Heavy hit color", new Color(1f, 0.8f, 0.45f, 1f),
                "Color of a heavy hit that is not critical.");
            ColorKill = Bind("08 - Number Colors", "Kill color", new Color(1f, 0.3f, 0.22f, 1f),
                "Color of the number that kills.");
            ColorTaken = Bind("08 - Number Colors", "Damage taken color", new Color(1f, 0.2f, 0.2f, 1f),
                "Color of damage that hits you.");
            ColorHeal = Bind("08 - Number Colors", "Heal color", new Color(0.45f, 1f, 0.45f, 1f),
                "Color of heals.");
            ColorBlocked = Bind("08 - Number Colors", "Blocked color", new Color(0.75f, 0.8f, 0.9f, 1f),
                "Color of blocked damage.");
            ColorShield = Bind("08 - Number Colors", "Rune shield color", new Color(0.35f, 0.65f, 1f, 1f),
                "Color of damage your rune shield absorbed.");
            ColorWord = Bind("08 - Number Colors", "Word color", new Color(0.95f, 0.9f, 0.75f, 1f),
                "Color of combat words.");
            ColorTooHard = Bind("08 - Number Colors", "Too hard color", new Color(0.8f, 0.7f, 0.7f, 1f),
                "Color of the too hard word.");
            ColorOutline = Bind("08 - Number Colors", "Outline color", new Color(0f, 0f, 0f, 0.9f),
                "Color of the edge around numbers.");
            ColorCritOutline = Bind("08 - Number Colors", "Critical hit outline color", new Color(0.35f, 0.08f, 0f, 1f),
                "Color of the edge around critical hit numbers.");
            ColorEffect = Bind("08 - Number Colors", "Shadow and glow color", new Color(0f, 0f, 0f, 0.6f),
                "Color of the shadow and the glow. Critical hits glow in a warm version of their own color.");
            Gradient = Bind("08 - Number Colors", "Two tone numbers", true,
                "Normal numbers get a slightly darker bottom, which reads better on bright ground.");

            // --- 09 Number motion ---
            Motion = Bind("09 - Number Motion", "Motion", NumberMotion.Fountain,
                "How numbers move. Rise: straight up. Arc: up and to one side, then they fall, " +
                "as in action RPGs. Fountain: a wider arc. Pop: they jump in place. " +
                "Stack: each new number on a target sits above the last. Float: a slow drift up.");
            CritMove = Bind("09 - Number Motion", "Critical hit motion", CritMotion.Slam,
                "Slam: the number lands big, slams down to size and shakes. Pop: a strong pop. " +
                "SameAsNumbers: the motion above.");
            Duration = Bind("09 - Number Motion", "Duration", 1.1f,
                "Seconds a number stays.", Range(0.4f, 3f));
            // Example: with Duration at 1.1 seconds, critical hits and kills stay for 1.1 × 1.4 =
            // 1.54 seconds.
            CritDuration = Bind("09 - Number Motion", "Critical hit duration", 1.4f,
                "How long critical hits and kills stay, as a share of the duration.",
                Range(1f, 3f));
            Rise = Bind("09 - Number Motion", "Rise height", 70f,
                "Pixels a number moves up over its life (at 1080p).",
                Range(0f, 250f));
            Drift = Bind("09 - Number Motion", "Side drift", 45f,
                "Pixels a number moves sideways in the arc motions.",
                Range(0f, 200f));
            Pop = Bind("09 - Number Motion", "Pop strength", 1f,
                "How much a new number swells before it settles. 0: no pop.",
                Range(0f, 2f));
            CritShake = Bind("09 - Number Motion", "Critical hit shake", 6f,
                "Pixels a critical hit number shakes when it lands. 0: still.",
                Range(0f, 20f));
            CritTilt = Bind("09 - Number Motion", "Critical hit tilt", 8f,
                "Degrees a critical hit number lands tilted before it straightens.",
                Range(0f, 30f));
            // Example: a 1.1-second number spends its last 1.1 × 0.35 = 0.385 seconds fading.
            FadeShare = Bind("09 - Number Motion", "Fade share", 0.35f,
                "Share of its life a number spends fading out at the end.",
                Range(0.05f, 0.9f));
            FollowTarget = Bind("09 - Number Motion", "Follow the target", true,
                "Numbers move with the creature they belong to. Off: they stay where the hit landed.");
            AvoidOverlap = Bind("09 - Number Motion", "Avoid overlap", true,
                "Numbers that come out at the same time on the same spot are moved apart.");
            // A negative value starts numbers below the hit point; the lowest allowed is half a
            // meter under it.
            StartHeight = Bind("09 - Number Motion", "Start height", 0.25f,
                "Meters above the hit point where numbers start.",
                Range(-0.5f, 1.5f));

            // --- 10 Combo counter ---
            ComboOn = Bind("10 - Combo Counter", "Combo counter", true,
                "Counts your hits in a row and adds up their damage, as in action games. " +
                "It resets when you stop hitting.");
            // This group's section name is the text Awake looks for when it decides whether the
            // config is fresh.
            ComboWindow = Bind("10 - Combo Counter", "Combo time", 2.5f,
                "Seconds between hits before the combo ends.",
                Range(0.5f, 8f));
            // Integer range from 2 to 20, so the counter never shows for a single hit.
            ComboMin = Bind("10 - Combo Counter", "Show from hits", 3,
                "The counter shows from this many hits in a row.",
                new AcceptableValueRange<int>(2, 20));
            ComboX = Bind("10 - Combo Counter", "Position across", 0.82f,
                "Place on the screen from left (0) to right (1).",
                Range(0f, 1f));
            ComboY = Bind("10 - Combo Counter", "Position up", 0.62f,
                "Place on the screen from bottom (0) to top (1).",
                Range(0f, 1f));
            ComboSize = Bind("10 - Combo Counter", "Size", 38f,
                "Size of the hit count in pixels at 1080p.", Range(14f, 90f));
            ComboColor = Bind("10 - Combo Counter", "Color", new Color(1f, 0.85f, 0.35f, 1f),
                "Color of the hit count.");
            ComboTotalColor = Bind("10 - Combo Counter", "Total color", new Color(1f, 1f, 1f, 0.9f),
                "Color of the total damage.");
            ComboTotal = Bind("10 - Combo Counter", "Show total damage", true,
                "The combo's added up damage shows under the count.");
            ComboLabel = Bind("10 - Combo Counter", "Label", "HIT",
                "Word after the count, for example HIT or VURUŞ.");
        }

        // ---------------------------------------------------------------
        internal static bool InMenu()
        {
            // Returns true when any of the listed screens is open. TextViewer is reached through
            // its instance, which may be null, so that term is guarded. The other four are static
            // calls.
            return InventoryGui.IsVisible() ||
                Minimap.IsOpen() ||
                Menu.IsVisible() ||
                StoreGui.IsVisible() ||
                (TextViewer.instance != null && TextViewer.instance.IsVisible());
        }

        /// <summary>
        /// A shared helper that logs instead of throwing, so one failing patch does not stop the
        /// caller from applying the rest.
        /// </summary>
        internal static void PatchMethod(Harmony harmony, Type type, string methodName,
            Type owner, string prefix, string postfix, int priority)
        {
            try
            {
                // Looks the method up by name only, through AccessTools, which also finds
                // non-public methods.
                System.Reflection.MethodInfo original = AccessTools.Method(type, methodName);
                // A game method that cannot be found logs an error and leaves only this patch off.
                if (original == null)
                {
                    Log.LogError(type.Name + "." + methodName + " not found. Valheim may " +
                        "have changed; that part of the mod is off.");
                    return;
                }
                HarmonyMethod pre = null;
                HarmonyMethod post = null;
                if (prefix != null)
                {
                    // Prefix and postfix methods must be static and non-public on owner to be
                    // found with these flags.
                    pre = new HarmonyMethod(owner.GetMethod(prefix,
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
                    // The prefix and the postfix get the same priority.
                    pre.priority = priority;
                }
                if (postfix != null)
                {
                    post = new HarmonyMethod(owner.GetMethod(postfix,
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
                    post.priority = priority;
                }
                // A null prefix or postfix leaves that side of the method unpatched.
                harmony.Patch(original, prefix: pre, postfix: post);
            }
            catch (Exception e)
            {
                // Logs the whole exception, stack trace included. The read warning in
                // CopyCameraSettings logs only the message.
                Log.LogError("Could not patch " + type.Name + "." + methodName + ": " + e);
            }
        }
    }
}
