// The host's part, and no more: BepInEx loads TelneVia into the stand-in game, then the game plays
// a short fight through its own calls, and what the plug-in put on the screen is printed.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;

// Sets the BepInEx folders under the executable's directory, loads the world and then the plug-in,
// and spawns two targets. It then steps one frame, so that baseFov holds the camera's field of
// view before any hit. Each scene after that damages, blocks or waits through the game's own
// calls, steps frames and prints what changed. It prints the field of view against that base and
// every active Number or Combo text whose scale is not zero.
string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
// Both paths must be set before LoadPlugin, because the plug-in's base constructor builds its
// settings file path from Paths.ConfigPath.
Paths.ConfigPath = Path.Combine(root, "config");
Paths.PluginPath = Path.Combine(root, "plugins");
Directory.CreateDirectory(Paths.PluginPath);

Player player = World.Load();
Chainloader.LoadPlugin(typeof(TelneVia.Plugin));
Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 3f));
Character greyling = World.Spawn("Greyling", 20f, new Vector3(1f, 0f, 3f));
GameCamera camera = GameCamera.instance;
Engine.Frame(0.02f);
float baseFov = Camera.main.fieldOfView;

HitData Hit(Character target, float slash, bool ranged = false) => new HitData
{
    m_damage = new HitData.DamageTypes { m_slash = slash },
    m_point = target.transform.position + Vector3.up,
    m_dir = Vector3.forward,
    m_ranged = ranged,
    m_attacker = player.GetZDOID()
};

// Steps 0.02-second frames until the summed time reaches seconds, so 0.3 gives about fifteen
// frames.
void Play(float seconds) { for (float t = 0f; t < seconds; t += 0.02f) Engine.Frame(0.02f); }

void Show(string what)
{
    Console.WriteLine("-- " + what + ": field of view " + Camera.main.fieldOfView.ToString("0.00") + " (base " + baseFov.ToString("0.00") + ")");
    foreach (TextMeshProUGUI text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
        .Where(t => (t.name == "Number" || t.name == "Combo") && t.gameObject.activeInHierarchy && t.transform.localScale.x != 0f))
    {
        // With a vertex gradient on, its top-left corner is printed in place of the plain colour.
        Color color = text.enableVertexGradient ? text.colorGradient.topLeft : text.color;
        Console.WriteLine("   " + text.name + " '" + text.text + "' colour #" + ColorUtility.ToHtmlStringRGB(color) + " at " + text.transform.position);
    }
}

// Melee hits: the game's Damage, then the player's own freeze as the swing lands.
foreach (float slash in new[] { 40f, 60f, 250f })
{
    troll.Damage(Hit(troll, slash));
    player.FreezeFrame(0.15f);
    Engine.Frame(0.02f);
    Show("melee hit of " + slash + " on the troll");
    Play(0.3f);
}
greyling.Damage(Hit(greyling, 30f));
player.FreezeFrame(0.15f);
Engine.Frame(0.02f);
Show("killing hit on the greyling");
Play(0.3f);
troll.Damage(Hit(troll, 25f, ranged: true));
Engine.Frame(0.02f);
Show("arrow hit on the troll");

player.m_blocking = true;
Play(0.5f);
player.BlockAttack(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 15f }, m_point = player.GetTopPoint(), m_dir = Vector3.forward });
Engine.Frame(0.02f);
Show("a block");
player.m_blocking = false;
player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 12f }, m_point = player.GetTopPoint() });
Engine.Frame(0.02f);
Show("a hit taken");
Play(3f);
Show("three seconds later");

// Destroying the instance makes the engine send it OnDestroy before the world is unloaded.
UnityEngine.Object.Destroy(Chainloader.PluginInfos[TelneVia.Plugin.Guid].Instance);
World.Unload();
Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, TelneVia.Plugin.Guid + ".cfg"));
