/*
 * Tests plugin start-up and the config file it writes. Starting a fresh Host must write all ten
 * sections and give every setting a strictly descending Order. It must also log the ready line and
 * leave five game methods patched under the plugin Guid.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TelneVia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesEverySettingInOrderAndPatchesWithoutError()
        {
            using var host = new Host();

            string text = File.ReadAllText(host.ConfigFile);
            foreach (string section in new[] { "01 - General", "02 - Camera Shake", "03 - Hit Stop", "04 - Hit Flash",
                "05 - Screen Effects", "06 - Damage Numbers", "07 - Number Style", "08 - Number Colors",
                "09 - Number Motion", "10 - Combo Counter" })
                Assert.Contains("[" + section + "]", text);
            // Single throws unless each entry carries exactly one tag, a
            // ConfigurationManagerAttributes.
            int[] orders = host.Plugin.Config
                .Select(p => ((ConfigurationManagerAttributes)p.Value.Description.Tags.Single()).Order.Value).ToArray();
            Assert.True(orders.Length > 110);
            // Each Order must be larger than the next, so the orders fall in the enumeration order
            // of Config and no two are equal.
            Assert.All(orders.Zip(orders.Skip(1)), pair => Assert.True(pair.First > pair.Second));

            Assert.Contains("TelneVia 1.0.1 is ready. Damage numbers on, hit flash Brighten, hit stop on.", host.Log);
            Assert.DoesNotContain("Could not patch", host.Log);
            Assert.DoesNotContain(" not found. Valheim may", host.Log);
            foreach (var method in new[] { AccessTools.Method(typeof(Character), "Damage"), AccessTools.Method(typeof(Character), "FreezeFrame"),
                AccessTools.Method(typeof(Humanoid), "BlockAttack"), AccessTools.Method(typeof(GameCamera), "UpdateCamera"),
                AccessTools.Method(typeof(DamageText), "AddInworldText") })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void ValueEditedInTheFileIsReadAtTheNextStart()
        {
            using var host = new Host();
            host.Unload();
            // The file is edited while unloaded; Replace depends on the exact written text "Rise
            // height = 70", so the assert fails if that line is formatted differently.
            File.WriteAllText(host.ConfigFile, File.ReadAllText(host.ConfigFile).Replace("Rise height = 70", "Rise height = 90"));

            host.Load();

            Assert.Equal(90f, Plugin.Rise.Value);
        }
    }
}
