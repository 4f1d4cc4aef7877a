// Stand-ins for the members TelneVia reaches in three other mods: Path of Valheiman's rune shield,
// HP Barheim's damage numbers, DranezaCamera's first person switch and the fixes mod's font flag.
// Each counts as installed only while its GUID is in Chainloader.PluginInfos.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Path of Valheiman's rune shield on the local player.</summary>
    public static class EnergyShield
    {
        public static float m_shield;

        /// <summary>Takes what the shield has left off the hit, spread over its damage types.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Absorb(HitData hit)
        {
            float total = hit.GetTotalDamage();
            float taken = Mathf.Min(m_shield, total);
            if (taken <= 0f) return;
            hit.m_damage.Modify((total - taken) / total);
            m_shield -= taken;
        }
    }
}

namespace HPBarheim.Hud
{
    /// <summary>HP Barheim's own floating damage numbers.</summary>
    public static class DamageNumberManager
    {
        public static readonly List<float> m_shown = new List<float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Emit(Vector3 position, float damage)
        {
            m_shown.Add(damage);
        }
    }
}

namespace DranezaCamera
{
    public static class FpsCamera
    {
        /// <summary>True while the view is in first person.</summary>
        public static bool Active;
    }
}

namespace PathOfDranezaFixes
{
    public static class UiFonts
    {
        /// <summary>While true, the fixes mod leaves the fonts of texts being set alone.</summary>
#pragma warning disable CS0169
        private static bool _busy;
#pragma warning restore CS0169
    }
}
