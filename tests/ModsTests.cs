/*
 * Checks the bridges to other mods, with Host started under that mod's GUID. It covers shield
 * absorption from EnergyShield shown as its own number, and DamageNumberManager numbers hidden
 * only while these numbers are on and hiding is enabled. The static state of those mods is reset
 * in finally or at the end, since it outlives the Host.
 */
using System.Linq;
using HPBarheim.Hud;
using PassiveTree;
using TMPro;
using UnityEngine;
using Xunit;

namespace TelneVia.Tests
{
    public class ModsTests
    {
        /// <summary>
        /// With a 30 shield, Absorb takes 30 of the 50 slash before Damage. The absorbed 30 must
        /// show in blue more than 40 units above the 20 taken in red.
        /// </summary>
        [Fact]
        public void RuneShieldAbsorbedDamageShowsAsItsOwnNumber()
        {
            using var host = new Host(null, Plugin.ValheimanGuid);
            Player player = host.Player;
            HitData Bite() => new HitData { m_damage = new HitData.DamageTypes { m_slash = 50f }, m_point = player.GetTopPoint() };
            EnergyShield.m_shield = 30f;
            try
            {
                HitData bite = Bite();
                EnergyShield.Absorb(bite);
                player.Damage(bite);
                Host.Frame();

                TextMeshProUGUI shield = Host.Numbers().Single(n => n.text == "30");
                TextMeshProUGUI taken = Host.Numbers().Single(n => n.text == "20");
                Host.AssertColor(new Color(0.35f, 0.65f, 1f), Host.Top(shield));
                Host.AssertColor(new Color(1f, 0.2f, 0.2f), Host.Top(taken));
                Assert.True(shield.transform.position.y > taken.transform.position.y + 40f);

                // Two seconds clear the first pair before the bite is repeated with ShowShield
                // off, when only the 20 may appear.
                Host.Play(2f);
                Plugin.ShowShield.Value = false;
                EnergyShield.m_shield = 30f;
                bite = Bite();
                EnergyShield.Absorb(bite);
                player.Damage(bite);
                Host.Frame();
                Assert.Equal(new[] { "20" }, Host.Numbers().Select(n => n.text));
            }
            finally { EnergyShield.m_shield = 0f; }
        }

        /// <summary>
        /// m_shown records only the values let through. The 10 is hidden, 11 passes with
        /// HideBarheim off, and 12 passes with hiding on because NumbersOn is off, so the list must
        /// be exactly 11 then 12.
        /// </summary>
        [Fact]
        public void HpBarheimNumbersHideOnlyWhileTheseShowAndHidingIsOn()
        {
            using var host = new Host(null, Plugin.BarheimGuid);
            DamageNumberManager.m_shown.Clear();

            DamageNumberManager.Emit(Vector3.zero, 10f);
            Assert.Empty(DamageNumberManager.m_shown);
            Plugin.HideBarheim.Value = false;
            DamageNumberManager.Emit(Vector3.zero, 11f);
            Plugin.HideBarheim.Value = true;
            Plugin.NumbersOn.Value = false;
            DamageNumberManager.Emit(Vector3.zero, 12f);

            Assert.Equal(new[] { 11f, 12f }, DamageNumberManager.m_shown);
            DamageNumberManager.m_shown.Clear();
        }
    }
}
