/*
 * Supplies the fonts and materials for the floating combat numbers. Choices builds the list of
 * selectable names: the game default, four Valheim faces found by name among loaded TextMeshPro
 * assets, and font files found on disk. It must run before Get, which looks names up in that list.
 * Get turns a name into a TMP_FontAsset, caching results in Built, retrying missing game faces
 * through Missed, and building dynamic assets from files with Base's font as fallback. Material
 * makes and caches a copy of a font's material with outline and underlay set, keyed by every value
 * that feeds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TelneVia
{
    internal static class NumberFonts
    {
        /// <summary>
        /// Get treats this exactly like GameDefault and returns the base font.
        /// </summary>
        internal const string Same = "Same";
        // The game's default is always offered; the rest are added only while their
        // fonts turn up on this machine.
        internal const string GameDefault = "Valheim Default";
        /// <summary>
        /// Default picks this when it is in the list; its Game keys make FindGame look for a bold
        /// Norse face.
        /// </summary>
        private const string DefaultChoice = "Valheim Norse Bold";

        // Windows fonts the game's text does not already wear.
        private static readonly string[,] WindowsFonts =
        {
            { "Impact", "impact.ttf" },             { "Arial Black", "ariblk.ttf" },
            { "Bahnschrift", "bahnschrift.ttf" },   { "Segoe UI Black", "seguibl.ttf" },
            { "Segoe UI Bold", "segoeuib.ttf" },    { "Georgia Bold", "georgiab.ttf" },
            { "Trebuchet Bold", "trebucbd.ttf" },   { "Verdana Bold", "verdanab.ttf" },
            { "Times Bold", "timesbd.ttf" },        { "Comic Sans Bold", "comicbd.ttf" },
            { "Cambria Bold", "cambriab.ttf" },     { "Consolas Bold", "consolab.ttf" },
            { "Calibri Bold", "calibrib.ttf" },     { "Palatino Bold", "palab.ttf" },
            { "Constantia Bold", "constanb.ttf" },  { "Tahoma Bold", "tahomabd.ttf" },
            { "Franklin Gothic", "framd.ttf" },     { "Lucida Console", "lucon.ttf" }
        };

        /// <summary>
        /// One selectable entry: File is set for fonts on disk, Game for faces looked up by name,
        /// and neither for GameDefault.
        /// </summary>
        private sealed class Choice
        {
            public string Name;
            public string File;       // set for the fonts brought along as files
            public string[] Game;      // set for the Valheim fonts the game carries
        }

        /// <summary>
        /// Null until Choices first runs, and replaced on each later call; Get searches it by exact
        /// name.
        /// </summary>
        private static List<Choice> _choices;

        internal static string[] Choices()
        {
            // Built is not cleared here, so a name already resolved keeps its cached asset even if
            // its file has since changed.
            _choices = new List<Choice>();
            Add(GameDefault, null, null);
            Add(DefaultChoice, null, new[] { "norsebold", "norse-bold", "norse bold" });
            Add("Valheim Norse", null, new[] { "norse" });
            Add("Valheim Averia Serif", null, new[] { "averiaserif" });
            Add("Valheim Averia Sans", null, new[] { "averiasans", "averialibre", "averia" });
            // An exception stops the scan where it happened, but the entries added before it stay
            // in the list.
            try
            {
                // The font another plugin brings along, if it is installed.
                string caudex = Path.Combine(BepInEx.Paths.PluginPath,
                    Path.Combine("Draneza-DranezaFixes", Path.Combine("fonts", "Caudex-Regular.ttf")));
                if (File.Exists(caudex))
                {
                    Add("Caudex", caudex, null);
                }

                // Fonts brought along next to the plugin's DLL.
                string dir = Path.Combine(Path.GetDirectoryName(typeof(NumberFonts).Assembly.Location) ?? "", "fonts");
                if (Directory.Exists(dir))
                {
                    // The .ttf and .otf files are merged before sorting, so the order is
                    // alphabetical rather than by extension; if both a.otf and a.ttf exist, a.otf
                    // sorts first and takes the name "a".
                    List<string> files = new List<string>(Directory.GetFiles(dir, "*.ttf"));
                    files.AddRange(Directory.GetFiles(dir, "*.otf"));
                    files.Sort(StringComparer.OrdinalIgnoreCase);
                    foreach (string file in files)
                    {
                        // The file name without its extension becomes the entry name, so a bundled
                        // impact.ttf adds "impact" and the Windows "Impact" entry below is then
                        // dropped as a duplicate.
                        Add(Path.GetFileNameWithoutExtension(file), file, null);
                    }
                }

                // The Windows font folder.
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                // Falls back to the usual Windows folder when the system reports no fonts folder.
                if (string.IsNullOrEmpty(windows))
                {
                    windows = @"C:\Windows\Fonts";
                }
                // GetLength(0) counts the rows of the name and file table.
                for (int i = 0; i < WindowsFonts.GetLength(0); i++)
                {
                    string path = Path.Combine(windows, WindowsFonts[i, 1]);
                    if (File.Exists(path))
                    {
                        Add(WindowsFonts[i, 0], path, null);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not look for fonts: " + e.Message);
            }
            // Names come back in insertion order: the game default first, then the Valheim faces,
            // Caudex, bundled files and Windows fonts.
            string[] names = new string[_choices.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = _choices[i].Name;
            }
            return names;
        }

        /// <summary>
        /// The first entry with a given name wins, compared case-insensitively. Get matches names
        /// ordinally, so callers must pass a name exactly as Choices returned it.
        /// </summary>
        private static void Add(string name, string file, string[] game)
        {
            foreach (Choice existing in _choices)
            {
                if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            _choices.Add(new Choice { Name = name, File = file, Game = game });
        }

        internal static string Default(string[] fonts)
        {
            // On a list from Choices, fonts[0] is GameDefault. An empty array would throw here.
            return Array.IndexOf(fonts, DefaultChoice) >= 0 ? DefaultChoice : fonts[0];
        }

        /// <summary>
        /// A null value records a name that could not be resolved or built, so Get skips retrying
        /// it and returns the base font.
        /// </summary>
        private static readonly Dictionary<string, TMP_FontAsset> Built =
            new Dictionary<string, TMP_FontAsset>();

        // Game fonts not found yet are looked for again only every ten seconds,
        // or at once after MarkDirty.
        private static readonly Dictionary<string, float> Missed = new Dictionary<string, float>();

        /// <summary>
        /// Clears only the retry timers; names cached in Built are not looked up again.
        /// </summary>
        internal static void MarkDirty()
        {
            Missed.Clear();
        }
        private static readonly Dictionary<string, Material> Materials =
            new Dictionary<string, Material>();
        /// <summary>
        /// Holds a reference to each source Font built here.
        /// </summary>
        private static readonly List<Font> Sources = new List<Font>();
        /// <summary>
        /// Cached once found; until then every call to Base repeats the search.
        /// </summary>
        private static TMP_FontAsset _base;
        private static bool _listedGameFonts;

        /// <summary>
        /// Takes the combat text prefab's font first, then the enemy HUD's text font, then TMP's
        /// default font asset; it returns null if all three are missing.
        /// </summary>
        internal static TMP_FontAsset Base()
        {
            if (_base != null)
            {
                return _base;
            }
            // The floating combat text's own font - what the numbers started out as.
            DamageText damageText = DamageText.instance;
            if (damageText != null && damageText.m_worldTextBase != null)
            {
                TMP_Text tmp = damageText.m_worldTextBase.GetComponent<TMP_Text>();
                if (tmp != null)
                {
                    _base = tmp.font;
                }
            }
            if (_base == null && EnemyHud.instance != null && EnemyHud.instance.m_baseHud != null)
            {
                // The text of the game's enemy HUD.
                TextMeshProUGUI tmp = EnemyHud.instance.m_baseHud.GetComponentInChildren<TextMeshProUGUI>(true);
                if (tmp != null)
                {
                    _base = tmp.font;
                }
            }
            if (_base == null)
            {
                // TMP's own default font, as a last resort.
                _base = TMP_Settings.defaultFontAsset;
            }
            return _base;
        }

        // The asset for a chosen font, or the game's own font when none is chosen
        // or the chosen one cannot be had.
        internal static TMP_FontAsset Get(string name)
        {
            TMP_FontAsset game = Base();
            // A null base means nothing can be built with a fallback, so the caller gets null too.
            if (game == null || string.IsNullOrEmpty(name) || name == GameDefault || name == Same)
            {
                return game;
            }
            if (Built.TryGetValue(name, out TMP_FontAsset asset))
            {
                // A cached null marks an earlier failure.
                return asset != null ? asset : game;
            }
            // Example: a miss stamped at 100s returns the base font at 105s, and the face is
            // looked for again from 110s on.
            if (Missed.TryGetValue(name, out float missed) && UnityEngine.Time.realtimeSinceStartup - missed < 10f)
            {
                return game;
            }

            Choice choice = null;
            // If Choices has not run yet, no choice is found and the name is cached as null for
            // good.
            if (_choices != null)
            {
                foreach (Choice candidate in _choices)
                {
                    if (candidate.Name == name)
                    {
                        choice = candidate;
                        break;
                    }
                }
            }
            if (choice == null)
            {
                Built[name] = null;
                return game;
            }
            // Game faces that are not found go only into Missed, never into Built, so they are
            // retried after the wait.
            if (choice.Game != null)
            {
                asset = FindGame(choice.Game);
                if (asset == null)
                {
                    Missed[name] = UnityEngine.Time.realtimeSinceStartup; // the game has not brought it in yet
                    return game;
                }
                Built[name] = asset;
                return asset;
            }
            // A failed build is cached as null and is not tried again.
            asset = Build(choice, game);
            Built[name] = asset;
            return asset != null ? asset : game;
        }

        private static string Plain(string name)
        {
            // Example: "Norse_Bold SDF" becomes "norseboldsdf", so spacing, underscores and case
            // do not matter when matching.
            return (name ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "");
        }

        // A font the game itself carries, found by a part of its name.
        // Caudex and this plugin's own fonts are skipped.
        private static TMP_FontAsset FindGame(string[] keys)
        {
            // Searches every TMP font asset Unity has in memory, not only the ones in use.
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Keys are tried in order, and the first key with any match decides the result.
            foreach (string key in keys)
            {
                string wanted = Plain(key);
                TMP_FontAsset found = null;
                foreach (TMP_FontAsset asset in all)
                {
                    if (asset == null || asset.name.StartsWith("TelneVia", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string theirs = Plain(asset.name);
                    // A match is any asset whose plain name contains the plain key.
                    if (theirs.Contains("caudex") || !theirs.Contains(wanted))
                    {
                        continue;
                    }
                    // "norse" is a substring of "norsebold", so without this check the regular
                    // Norse choice could pick the bold asset.
                    if (wanted == "norse" && theirs.Contains("bold"))
                    {
                        continue; // the regular face asks for the regular, not the norse bold
                    }
                    // Among matches the shortest name wins; on equal length the first one found is
                    // kept.
                    if (found == null || asset.name.Length < found.name.Length)
                    {
                        found = asset;
                    }
                }
                if (found != null)
                {
                    return found;
                }
            }
            // The list of loaded font names is logged once per session, on the first failed
            // lookup.
            if (!_listedGameFonts)
            {
                _listedGameFonts = true;
                List<string> names = new List<string>();
                foreach (TMP_FontAsset asset in all)
                {
                    if (asset != null)
                    {
                        names.Add(asset.name);
                    }
                }
                Plugin.Log.LogInfo("A Valheim font was not found by name (yet). Loaded TextMeshPro fonts: " + string.Join(", ", names.ToArray()));
            }
            return null;
        }

        private static TMP_FontAsset Build(Choice choice, TMP_FontAsset fallback)
        {
            try
            {
                Font font = new Font(choice.File);
                font.name = "TelneVia " + choice.Name;
                // Keeps the font loaded through Unity's unloading of unused assets.
                font.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Keeping the font here also holds a reference to it for as long as the plugin
                // runs.
                Sources.Add(font); // kept, so the atlas can always read the outlines

                // The arguments are a 90-point sampling size, 9-pixel padding, SDFAA rendering and
                // a 1024 by 1024 atlas, filled in dynamically with multi-atlas support turned on.
                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(
                    font, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024,
                    AtlasPopulationMode.Dynamic, true);
                if (asset == null)
                {
                    Plugin.Log.LogWarning("TextMeshPro could not make a font from " + choice.File
                        + "; the game's font is used.");
                    return null;
                }
                // The "TelneVia" prefix makes FindGame skip this asset.
                asset.name = "TelneVia Glyphs " + choice.Name;
                asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Get only calls Build with a non-null base font, so fallback itself can be used
                // here.
                if (asset.material != null && fallback.material != null && fallback.material.shader != null)
                {
                    // The new font uses the same shader as the fallback font.
                    asset.material.shader = fallback.material.shader;
                }
                // Glyphs the file lacks are drawn from the game's font.
                asset.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback };
                Plugin.Log.LogInfo("Font ready: " + choice.Name + " (" + choice.File + ").");
                return asset;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Font " + choice.Name + " failed (" + e.GetType().Name + ": " + e.Message
                    + "); the game's font is used.");
                return null;
            }
        }

        // A copy of the font's material with the number's outline and
        // shadow or glow dialled in.
        internal static Material Material(TMP_FontAsset font, float outline, Color outlineColor,
            TextEffect effect, Color effectColor)
        {
            if (font == null || font.material == null)
            {
                return null;
            }
            // Both settings are read on every call and are part of the cache key, so changing them
            // yields a new material.
            float offset = Plugin.ShadowOffset.Value;
            float glow = Plugin.GlowSize.Value;
            // Floats are rounded to hundredths: an outline of 0.25 gives 25, and 0.251 shares that
            // same material. Colours are compared as bytes per channel.
            string key = font.GetInstanceID() + "|" + Mathf.RoundToInt(outline * 100f)
                + "|" + Key(outlineColor) + "|" + (int)effect + "|" + Key(effectColor)
                + "|" + Mathf.RoundToInt(offset * 100f) + "|" + Mathf.RoundToInt(glow * 100f);
            // The null check catches a cached material that Unity has since destroyed.
            if (Materials.TryGetValue(key, out Material existing) && existing != null)
            {
                return existing;
            }
            // Make sure TMP's shader property ids are set up.
            ShaderUtilities.GetShaderPropertyIDs();
            // Edits a copy, so the font's shared material and other text using it stay unchanged.
            Material material = new Material(font.material);
            material.name = "TelneVia number";
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The outline, with the face dilated a little along with it.
            if (outline > 0.001f && material.HasProperty(ShaderUtilities.ID_OutlineWidth))
            {
                material.EnableKeyword("OUTLINE_ON");
                material.SetFloat(ShaderUtilities.ID_OutlineWidth, outline);
                SetColor(material, ShaderUtilities.ID_OutlineColor, outlineColor);
                // Example: an outline of 0.25 dilates the face by 0.1.
                SetFloat(material, ShaderUtilities.ID_FaceDilate, outline * 0.4f);
            }
            else
            {
                material.DisableKeyword("OUTLINE_ON");
                SetFloat(material, ShaderUtilities.ID_OutlineWidth, 0f);
            }
            // The backing. Underlay is the shader's second, offset copy of the glyph -
            // a shadow to one side, or a glow padded all round.
            if (effect != TextEffect.None && material.HasProperty(ShaderUtilities.ID_UnderlayColor))
            {
                material.EnableKeyword("UNDERLAY_ON");
                // Turning off the inner variant makes the underlay draw outside the glyph.
                material.DisableKeyword("UNDERLAY_INNER");
                SetColor(material, ShaderUtilities.ID_UnderlayColor, effectColor);
                if (effect == TextEffect.Shadow)
                {
                    // Example: an offset of 1 moves the shadow 0.5 right and 0.9 down, with
                    // dilation of at least 0.1 even when there is no outline.
                    SetFloat(material, ShaderUtilities.ID_UnderlayOffsetX, offset * 0.5f);
                    SetFloat(material, ShaderUtilities.ID_UnderlayOffsetY, -offset * 0.9f);
                    SetFloat(material, ShaderUtilities.ID_UnderlayDilate, Mathf.Max(0.1f, outline));
                    SetFloat(material, ShaderUtilities.ID_UnderlaySoftness, 0.35f);
                }
                else
                {
                    SetFloat(material, ShaderUtilities.ID_UnderlayOffsetX, 0f);
                    SetFloat(material, ShaderUtilities.ID_UnderlayOffsetY, 0f);
                    // Example: a glow of 0.5 gives dilation 0.4 and softness 0.5, centred on the
                    // glyph.
                    SetFloat(material, ShaderUtilities.ID_UnderlayDilate, glow * 0.8f);
                    SetFloat(material, ShaderUtilities.ID_UnderlaySoftness, glow);
                }
            }
            else
            {
                material.DisableKeyword("UNDERLAY_ON");
            }
            // Recomputes TMP's shader scale ratios from the new outline and underlay values.
            ShaderUtilities.UpdateShaderRatios(material);
            Materials[key] = material;
            return material;
        }

        private static string Key(Color color)
        {
            // Converting to Color32 rounds each channel to 0 to 255, so near-identical colours
            // share a key.
            Color32 c = color;
            return c.r + "," + c.g + "," + c.b + "," + c.a;
        }

        /// <summary>
        /// Properties the shader lacks are skipped without error, so fonts with simpler shaders
        /// still get a material.
        /// </summary>
        private static void SetFloat(Material material, int id, float value)
        {
            if (material.HasProperty(id))
            {
                material.SetFloat(id, value);
            }
        }

        private static void SetColor(Material material, int id, Color value)
        {
            if (material.HasProperty(id))
            {
                material.SetColor(id, value);
            }
        }
    }
}
