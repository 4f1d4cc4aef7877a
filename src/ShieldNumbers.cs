/*
 * Shows a number for the damage that the shield type PassiveTree.EnergyShield strips from hits on
 * the local player, and it runs only when the plugin keyed by Plugin.ValheimanGuid is loaded.
 * Apply patches Absorb with a prefix and postfix pair, and Character.ApplyDamage with a postfix.
 * The prefix passes the hit's total damage to the postfix through Harmony's __state, and the
 * postfix adds the drop to a sum kept for one HitData in static fields. When ApplyDamage later
 * finishes with that same HitData object, the sum is cleared and sent to Numbers.AddShield.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using UnityEngine;

namespace TelneVia
{
    internal static class ShieldNumbers
    {
        /// <summary>
        /// The HitData that Absorb last reduced and the total taken from it, shared between the two
        /// patches.
        /// </summary>
        private static HitData _hit;
        private static float _absorbed;

        internal static void Apply(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(Plugin.ValheimanGuid)) return;

            try
            {
                var shield = AccessTools.TypeByName("PassiveTree.EnergyShield");
                var absorb = shield == null
                    ? null
                    : AccessTools.Method(shield, "Absorb", new Type[] { typeof(HitData) });
                var apply = AccessTools.Method(typeof(Character), "ApplyDamage", new Type[]
                {
                    typeof(HitData), typeof(bool), typeof(bool),
                    typeof(HitData.DamageModifier)
                });
                if (absorb == null || apply == null)
                {
                    Plugin.Log.LogWarning("Path of Valheiman's rune shield was not found; rune shield numbers are off.");
                    return;
                }

                // Record how much Absorb strips out of the hit, and show it once
                // Character.ApplyDamage has applied that same hit to the player.
                harmony.Patch(absorb,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(BeforeAbsorb))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(AfterAbsorb))));
                harmony.Patch(apply,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(AfterApplyDamage))));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Rune shield numbers are off: " + e.Message); }
        }

        /// <summary>
        /// Total damage before Absorb runs, or zero for a null hit.
        /// </summary>
        private static void BeforeAbsorb(HitData __0, out float __state)
        {
            __state = __0 != null ? __0.GetTotalDamage() : 0f;
        }

        private static void AfterAbsorb(HitData __0, float __state)
        {
            if (__0 == null) return;
            // For example, 50 before and 30 after gives a cut of 20.
            float cut = __state - __0.GetTotalDamage();
            if (cut <= 0.001f || float.IsNaN(cut)) return;
            // A new HitData starts a fresh sum, so a hit that never reached ApplyDamage is
            // dropped.
            if (_hit != __0)
            {
                _hit = __0;
                _absorbed = 0f;
            }
            _absorbed += cut;
        }

        private static void AfterApplyDamage(Character __instance, HitData __0, bool __1)
        {
            if (_hit == null || __0 != _hit) return;
            float cut = _absorbed;
            // Cleared before the player check, so no sum carries over to a later hit.
            _hit = null;
            _absorbed = 0f;

            var player = Player.m_localPlayer;
            if (!__1 || player == null || __instance != player) return;

            // When damage still got through, the shield number sits a little
            // higher so it doesn't cover the damage number.
            Vector3 point = __0.m_point != Vector3.zero ? __0.m_point : player.GetTopPoint();
            if (__0.GetTotalDamage() > 0.1f)
                point += Vector3.up * 0.35f;
            Numbers.AddShield(point, cut);
        }
    }
}
