/*
 * Covers the damage-number fonts and the plugin's unload. One test patches TMP_Text's font setter
 * with a Harmony prefix that records the private _busy flag of PathOfDranezaFixes.UiFonts at each
 * font assignment. This shows the flag is up for every font set after loading and down afterwards.
 * Other tests write font files into the plugin's fonts folder and a temporary folder and check how
 * NumberFonts lists and resolves them. The last test unloads while effects are live and checks
 * that everything is returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.PostProcessing;
using Xunit;

namespace TelneVia.Tests
{
    public class FontsAndShutdownTests
    {
        /// <summary>
        /// Static so the static prefix WatchFont can add to it. It is cleared once the world has
        /// loaded, so only later font sets count.
        /// </summary>
        private static readonly List<bool> Busy = new List<bool>();

        private static bool FixesBusy => (bool)Host.Private(typeof(PathOfDranezaFixes.UiFonts), "_busy");

        /// <summary>
        /// A void Harmony prefix with no parameters, so it only records and the setter still runs.
        /// </summary>
        private static void WatchFont() => Busy.Add(FixesBusy);

        /// <summary>FontGuard looks the fixes mod up once a session; this makes its next use look again.</summary>
        private static void ForgetFixesLookup() =>
            typeof(FontGuard).GetField("_looked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);

        /// <summary>
        /// Creates a temporary folder with plugins/Draneza-DranezaFixes/fonts/Caudex-Regular.ttf
        /// inside and returns its path, which Host takes as its first argument.
        /// </summary>
        private static string WithCaudex()
        {
            string folder = Directory.CreateTempSubdirectory("telnevia").FullName;
            string fonts = Path.Combine(folder, "plugins", "Draneza-DranezaFixes", "fonts");
            Directory.CreateDirectory(fonts);
            File.WriteAllText(Path.Combine(fonts, "Caudex-Regular.ttf"), "outlines");
            return folder;
        }

        /// <summary>
        /// The patch and the lookup reset come before the Host is built, so FontGuard looks the
        /// fixes mod up in this session. The finally removes both, so later tests see neither.
        /// </summary>
        [Fact]
        public void ChosenFileFontIsBuiltAndUsedWithItsOutlineWhileTheFixesModLooksAway()
        {
            var harmony = new Harmony("telnevia.tests.fonts");
            harmony.Patch(AccessTools.PropertySetter(typeof(TMP_Text), "font"), prefix: new HarmonyMethod(typeof(FontsAndShutdownTests), nameof(WatchFont)));
            ForgetFixesLookup();
            try
            {
                using var host = new Host(WithCaudex(), Plugin.DranezaFixesGuid);
                Busy.Clear();   // the game's own texts were set while the world loaded
                Character troll = World.Spawn("Troll", 10000f, new Vector3(0f, 0f, 4f));
                Plugin.Font.Value = "Caudex";

                host.Melee(troll, host.Hit(troll, 100f));
                Host.Frame();

                TextMeshProUGUI number = Host.Numbers().Single();
                // The built asset carries the TelneVia Glyphs name and falls back to the game's
                // AveriaSerifLibre-Bold for glyphs it lacks.
                Assert.Equal("TelneVia Glyphs Caudex", number.font.name);
                Assert.Equal("AveriaSerifLibre-Bold", number.font.fallbackFontAssetTable.Single().name);
                Material material = number.fontSharedMaterial;
                // These five shader values set the number's outline, face dilation and underlay
                // shadow on the shared material.
                Assert.Equal(0.22f, material.GetFloat(ShaderUtilities.ID_OutlineWidth), 4);
                Assert.Equal(0.088f, material.GetFloat(ShaderUtilities.ID_FaceDilate), 4);
                Assert.Equal(0.3f, material.GetFloat(ShaderUtilities.ID_UnderlayOffsetX), 4);
                Assert.Equal(-0.54f, material.GetFloat(ShaderUtilities.ID_UnderlayOffsetY), 4);
                Assert.Equal(0.35f, material.GetFloat(ShaderUtilities.ID_UnderlaySoftness), 4);
                // At least one font was set after loading, the flag was up each time, and it must
                // be down once the work is done.
                Assert.NotEmpty(Busy);
                Assert.All(Busy, Assert.True);
                Assert.False(FixesBusy);
            }
            finally
            {
                harmony.UnpatchAll("telnevia.tests.fonts");
                ForgetFixesLookup();
            }
        }

        /// <summary>
        /// The game's fonts come first, then Caudex from the fixes-mod folder, then the plugin
        /// folder's own files in case-insensitive order (alpha, Beta, Broken). caudex.ttf and
        /// Valheim Norse.ttf are dropped because their names clash with entries already listed. The
        /// empty Broken.ttf stays listed but resolves to the base font.
        /// </summary>
        [Fact]
        public void FontListKeepsItsOrderDropsClashesAndFallsBackForAFontThatFails()
        {
            string fonts = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "fonts");
            Directory.CreateDirectory(fonts);
            foreach (string file in new[] { "Beta.ttf", "alpha.otf", "caudex.ttf", "Valheim Norse.ttf" }) File.WriteAllText(Path.Combine(fonts, file), "outlines");
            File.WriteAllText(Path.Combine(fonts, "Broken.ttf"), "");
            try
            {
                using var host = new Host(WithCaudex());

                string[] list = ((AcceptableValueList<string>)Plugin.Font.Description.AcceptableValues).AcceptableValues;
                Assert.Equal(new[] { "Valheim Default", "Valheim Norse Bold", "Valheim Norse", "Valheim Averia Serif",
                    "Valheim Averia Sans", "Caudex", "alpha", "Beta", "Broken" }, list);
                Assert.Equal("Valheim Norse Bold", Plugin.Font.Value);
                Assert.Equal("Same", ((AcceptableValueList<string>)Plugin.CritFont.Description.AcceptableValues).AcceptableValues[0]);
                Assert.Same(NumberFonts.Base(), NumberFonts.Get("Broken"));
            }
            finally { Directory.Delete(fonts, true); }
        }

        /// <summary>
        /// Each Valheim entry maps to the game asset with that name. An unknown name returns the
        /// very same object as Base rather than null.
        /// </summary>
        [Fact]
        public void GameFontsAreFoundByName()
        {
            using var host = new Host();

            Assert.Equal("Norse Bold", NumberFonts.Get("Valheim Norse Bold").name);
            Assert.Equal("Norse", NumberFonts.Get("Valheim Norse").name);
            Assert.Equal("AveriaSerifLibre-Bold", NumberFonts.Get("Valheim Averia Serif").name);
            Assert.Equal("AveriaSansLibre-Regular", NumberFonts.Get("Valheim Averia Sans").name);
            Assert.Same(NumberFonts.Base(), NumberFonts.Get("No such font"));
        }

        /// <summary>
        /// A 400 hit with FlashKind Both is unloaded while the freeze, the flash overlay and the
        /// pulse are live. Every effect must return: animator speed 1, no block, one material, the
        /// old vignette, chromatic aberration off, distance 30, and no numbers canvas.
        /// </summary>
        [Fact]
        public void ShutdownPutsEverythingBackAndTakesThePatchesOff()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Renderer renderer = troll.GetComponentInChildren<SkinnedMeshRenderer>();
            Animator animator = troll.GetComponentInChildren<Animator>();
            PostProcessingProfile profile = Camera.main.GetComponent<PostProcessingBehaviour>().profile;
            // Captured as a value before the hit, so the restored settings can be compared with it
            // afterwards.
            var vignette = profile.vignette.settings;
            Plugin.FlashKind.Value = FlashStyle.Both;
            host.Melee(troll, host.Hit(troll, 400f));
            Host.Frame();
            Assert.Equal(0.05f, animator.speed);
            Assert.True(renderer.HasPropertyBlock());
            Assert.True(profile.chromaticAberration.enabled);

            host.Unload();

            Assert.Equal(1f, animator.speed);
            Assert.False(renderer.HasPropertyBlock());
            Assert.Single(renderer.sharedMaterials);
            Assert.Equal(vignette, profile.vignette.settings);
            Assert.False(profile.chromaticAberration.enabled);
            Assert.Equal(30f, DamageText.instance.m_maxTextDistance);
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Canvas>(), c => c.name == "TelneVia Numbers");
            // GetPatchInfo returns null for an unpatched method, hence the ?.; either way no owner
            // may remain on Damage.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Damage"))?.Owners.FirstOrDefault());
            // With the patches gone, a later hit must show through the game's own DamageText as
            // "100" and no longer freeze the troll.
            host.Melee(troll, host.Hit(troll, 100f));
            Host.Frame();
            Assert.Equal("100", DamageText.instance.m_worldTexts.Single().m_text);
            Assert.Equal(1f, animator.speed);
            Assert.DoesNotContain("[Error", host.Log);
        }
    }
}
