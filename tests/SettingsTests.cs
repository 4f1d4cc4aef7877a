/*
 * Tests how settings behave, using a Host that loads and unloads the plugin and keeps one log. The
 * tests cover three cases: settings taken over once from an older camera config file, restyling of
 * numbers and the combo already on screen after a setting changes, and an Enabled switch that
 * leaves hits alone when off. Each test disposes its Host through using.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace TelneVia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void OldCameraSettingsAreCarriedOverOnce()
        {
            string folder = Directory.CreateTempSubdirectory("telnevia").FullName;
            string old = Path.Combine(folder, "config", "draneza.camera.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            // Each line of the old file exercises one case asserted below; only keys under the
            // impact section are expected to move.
            File.WriteAllText(old, "[05 - Other]\nHit stop = false\n\n[06 - Impact]\n## A comment\n" +
                "Melee hit shake = 1.5\nBlock shake = 9\nParry shake = abc\nArrow and bolt hit shake = 1.2\n");

            using var host = new Host(folder);

            Assert.Equal(1.5f, Plugin.MeleeShake.Value);
            Assert.Equal(2f, Plugin.BlockShake.Value);     // out of range: clamped
            Assert.Equal(1f, Plugin.ParryShake.Value);     // unreadable: skipped
            Assert.Equal(0.5f, Plugin.RangedShake.Value);  // not a moved key
            Assert.True(Plugin.HitStop.Value);             // another section
            // The count is 2 because the melee value and the clamped block value are taken over,
            // and the unreadable parry value is not.
            Assert.Contains("Took 2 hit feel settings over", host.Log);
            // The taken-over value must also be written into the new config file, not only held in
            // memory.
            Assert.Contains("Melee hit shake = 1.5", File.ReadAllText(host.ConfigFile));

            host.Unload();
            // Changing the old file and loading again proves the take-over runs once: the value
            // stays 1.5 and the log, across both loads, holds one take-over line.
            File.WriteAllText(old, "[06 - Impact]\nMelee hit shake = 0.2\n");
            host.Load();

            Assert.Equal(1.5f, Plugin.MeleeShake.Value);
            Assert.Single(Regex.Matches(host.Log, "Took \\d+ hit feel settings"));
        }

        [Fact]
        public void ChangedSettingRestylesLiveNumbersAndTheComboInTheNextFrame()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 5000f, new Vector3(0f, 0f, 4f));
            // Three hits, each followed by a frame, build the combo count of 3 checked later.
            for (int i = 0; i < 3; i++)
            {
                host.Melee(troll, host.Hit(troll, 50f));
                Host.Frame();
            }
            TextMeshProUGUI number = Host.Numbers().First();
            TextMeshProUGUI combo = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.name == "Combo");
            float size = number.fontSize;

            Plugin.Size.Value = 45f;
            Plugin.ComboLabel.Value = "VURUŞ";
            Plugin.ComboTotal.Value = false;
            Host.Frame();

            // The number spawned before the change is resized, so live numbers are restyled and
            // not only new ones.
            Assert.Equal(size * 1.5f, number.fontSize, 3);
            Assert.Equal("3<size=55%> VURUŞ</size>", combo.text);
            // With ComboTotal off, the total label is emptied rather than hidden.
            Assert.Equal("", Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.name == "Total").text);
        }

        [Fact]
        public void EnabledOffLeavesEveryHitToTheGame()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Camera camera = Camera.main;
            float fov = camera.fieldOfView;
            Quaternion view = camera.transform.rotation;
            // The switch is turned off before the hit, so none of the plugin's effects should
            // start.
            Plugin.Enabled.Value = false;

            host.Melee(troll, host.Hit(troll, 400f));
            Host.Frame();

            Assert.Empty(Host.Numbers());
            // The game's own damage text still shows the raw 400.
            Assert.Equal("400", DamageText.instance.m_worldTexts.Single().m_text);
            Assert.Equal(fov, camera.fieldOfView);
            Assert.Equal(view, camera.transform.rotation);
            Assert.False(troll.GetComponentInChildren<SkinnedMeshRenderer>().HasPropertyBlock());
            Assert.Equal(1f, troll.GetComponentInChildren<Animator>().speed);
            Assert.Equal(0.13f, host.Player.GetComponent<CharacterAnimEvent>().m_pauseTimer, 3);
        }
    }
}
