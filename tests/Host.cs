using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in's static state and Harmony's patches are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelneVia.Tests
{
    /// <summary>
    /// The host's part for one test: a folder of its own for BepInEx, the other mods said to be
    /// installed, the world, and the plug-in loaded as the chainloader loads it. Disposing takes
    /// all of it away again.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        private readonly string[] _mods;
        private readonly TextWriter _console;
        private readonly StringWriter _log = new StringWriter();

        public Host(string folder = null, params string[] mods)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("telnevia").FullName;
            Paths.ConfigPath = Path.Combine(Folder, "config");
            Paths.PluginPath = Path.Combine(Folder, "plugins");
            _mods = mods;
            foreach (string mod in mods) Chainloader.PluginInfos[mod] = new PluginInfo();
            _console = Console.Out;
            Console.SetOut(_log);
            Player = World.Load();
            Load();
            // Whatever an earlier test left moving (shake, combo) settles first.
            Play(4f);
        }

        public string Folder { get; }
        public Player Player { get; }
        public Plugin Plugin { get; private set; }
        public string Log => _log.ToString();
        public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

        public void Load() { Plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin)); }

        public void Unload()
        {
            UnityEngine.Object.Destroy(Plugin);
            Chainloader.PluginInfos.Remove(Plugin.Guid);
        }

        public static void Frame() => Engine.Frame(0.02f);

        public static void Play(float seconds)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / 0.02f); i++) Engine.Frame(0.02f);
        }

        public HitData Hit(Character target, float slash) => new HitData
        {
            m_damage = new HitData.DamageTypes { m_slash = slash },
            m_point = target.transform.position + Vector3.up,
            m_dir = Vector3.forward,
            m_attacker = Player.GetZDOID()
        };

        /// <summary>A landed melee hit as the game makes it: Damage, then the player's own freeze.</summary>
        public void Melee(Character target, HitData hit)
        {
            target.Damage(hit);
            Player.FreezeFrame(0.15f);
        }

        /// <summary>The plug-in's numbers now shown, oldest first.</summary>
        public static List<TextMeshProUGUI> Numbers() => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
            .Where(t => t.name == "Number" && t.gameObject.activeInHierarchy && t.transform.localScale.x != 0f).ToList();

        public static Color Top(TMP_Text text) => text.enableVertexGradient ? text.colorGradient.topLeft : text.color;

        public static object Private(Type type, string field) =>
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        public void Dispose()
        {
            if (Plugin != null) Unload();
            World.Unload();
            foreach (string mod in _mods) Chainloader.PluginInfos.Remove(mod);
            Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }
    }
}
