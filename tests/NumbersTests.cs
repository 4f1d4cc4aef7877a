/*
 * Tests the floating damage numbers that take over from the game's DamageText. Hits and direct
 * AddInworldText calls with numeric codes become TextMeshPro labels on the TelneVia Numbers
 * canvas. The tests read a label's text, the colour at its top through Host.Top and
 * Host.AssertColor, its font size and its screen position. They check that the game's own
 * m_worldTexts stays empty, that combo and total build and fade, and that formatting, element
 * splitting, caps, distance, menus and kill marking follow the Plugin settings.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace TelneVia.Tests
{
    public class NumbersTests
    {
        private static readonly Color White = new Color(1f, 1f, 1f);
        private static readonly Color Fire = new Color(1f, 0.54f, 0.24f);
        private static readonly Color Kill = new Color(1f, 0.3f, 0.22f);

        /// <summary>
        /// One metre apart in a row at height 1 and z = 6: i = 0 is at x = -3, and i = 3 is at x =
        /// 0.
        /// </summary>
        private static Vector3 Spot(int i) => new Vector3(-3f + i, 1f, 6f);

        /// <summary>
        /// Sends a raw code number, such as 116, cast to TextType straight into the game's
        /// DamageText.
        /// </summary>
        private static void Text(int code, Vector3 at, string text, bool mySelf = false) =>
            DamageText.instance.AddInworldText((DamageText.TextType)code, at, text, mySelf);

        /// <summary>
        /// Single throws unless exactly one shown label has that text, so each lookup also rules
        /// out duplicates.
        /// </summary>
        private static TextMeshProUGUI Shown(string text) => Host.Numbers().Single(n => n.text == text);

        /// <summary>
        /// A 1500 hit must show "1.500" in white within 40 units of the hit point lifted 0.25 up,
        /// leave the game's list empty, and be gone after 1.2 s.
        /// </summary>
        [Fact]
        public void HitShowsItsFormattedNumberAtTheTargetThenItGoes()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 10000f, new Vector3(0f, 0f, 4f));
            HitData hit = host.Hit(troll, 1500f);

            host.Melee(troll, hit);
            Host.Frame();

            TextMeshProUGUI number = Host.Numbers().Single();
            Assert.Equal("1.500", number.text);
            Host.AssertColor(White, Host.Top(number));
            Vector3 at = Camera.main.WorldToScreenPoint(hit.m_point + Vector3.up * 0.25f);
            Assert.InRange(number.transform.position.x - at.x, -40f, 40f);
            Assert.InRange(number.transform.position.y - at.y, -40f, 40f);
            Assert.Empty(DamageText.instance.m_worldTexts);
            Host.Play(1.2f);
            Assert.Empty(Host.Numbers());
        }

        /// <summary>
        /// Two hits show no counter (absent or scaled to 0). The third scales it above 1 with "3
        /// HIT" and a Total of 3 × 100 = 300. After 3 s idle it is at 0, and two more hits keep it
        /// at 0, so the count restarted rather than reaching 5.
        /// </summary>
        [Fact]
        public void ComboCountsHitsAndAddsTheirDamageThenFades()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 5000f, new Vector3(0f, 0f, 4f));
            void Swing() { host.Melee(troll, host.Hit(troll, 100f)); Host.Frame(); }

            Swing();
            Swing();
            TextMeshProUGUI count = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().SingleOrDefault(t => t.name == "Combo");
            Assert.True(count == null || count.transform.localScale.x == 0f);
            Swing();
            count = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.name == "Combo");
            Assert.True(count.transform.localScale.x > 1f);
            Assert.Equal("3<size=55%> HIT</size>", count.text);
            Assert.Equal("300", Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.name == "Total").text);

            Host.Play(3f);
            Assert.Equal(0f, count.transform.localScale.x);
            Swing();
            Swing();
            Assert.Equal(0f, count.transform.localScale.x);
        }

        /// <summary>
        /// By default, 9 999 is still grouped with a dot while 12 345 becomes "12,3K". 123 456
        /// drops the decimal, fractions keep one decimal with a comma, 0.96 rounds to "1" and
        /// negatives show "0". Comma swaps the marks, Space and None change only grouping, and with
        /// Abbreviate and SmallDecimals off, 4.5 gives "5".
        /// </summary>
        [Fact]
        public void FormatWritesSeparatorsShortNumbersAndDecimals()
        {
            using var host = new Host();

            Assert.Equal("1.500", Numbers.Format(1500f));
            Assert.Equal("9.999", Numbers.Format(9999f));
            Assert.Equal("12,3K", Numbers.Format(12345f));
            Assert.Equal("123K", Numbers.Format(123456f));
            Assert.Equal("1,2M", Numbers.Format(1234567f));
            Assert.Equal("4,5", Numbers.Format(4.5f));
            Assert.Equal("1", Numbers.Format(0.96f));
            Assert.Equal("0", Numbers.Format(-3f));
            Plugin.Separator.Value = Thousands.Comma;
            Assert.Equal("1,500", Numbers.Format(1500f));
            Assert.Equal("4.5", Numbers.Format(4.5f));
            Plugin.Separator.Value = Thousands.Space;
            Assert.Equal("1 500", Numbers.Format(1500f));
            Plugin.Separator.Value = Thousands.None;
            Assert.Equal("1500", Numbers.Format(1500f));
            Plugin.Abbreviate.Value = false;
            Plugin.SmallDecimals.Value = false;
            Assert.Equal("1234567", Numbers.Format(1234567f));
            Assert.Equal("5", Numbers.Format(4.5f));
        }

        [Fact]
        public void CodesAreDecodedIntoKindGradeCriticalAndWords()
        {
            using var host = new Host();

            Text(116, Spot(0), "50");           // fire
            Text(102, Spot(1), "40");           // physical, resisted
            Text(105, Spot(2), "30");           // physical, weak spot
            // Built as 100 + 2 × 16 + 8 + 5 = 145, matching the inline label.
            Text(100 + 2 * 16 + 8 + 5, Spot(3), "60");   // frost, critical, weak
            Text(100, Spot(4), "evade");        // a word
            Text((int)DamageText.TextType.TooHard, Spot(5), "");
            Text((int)DamageText.TextType.Heal, Spot(6), "25");
            Text((int)DamageText.TextType.Blocked, Spot(7), "15");
            Text((int)DamageText.TextType.Normal, Spot(8), "0");
            Host.Frame();

            // Nine texts give eight labels because the Normal "0" shows nothing. The ordinal sort
            // puts "+" and digits before capitals.
            Assert.Equal(new[] { "+25", "30", "40", "50", "60!", "Blocked: 15", "EVADE", "TOO HARD" },
                Host.Numbers().Select(n => n.text).OrderBy(t => t, System.StringComparer.Ordinal));
            Host.AssertColor(Fire, Host.Top(Shown("50")));
            // Resisted white is pulled 60 % toward grey: 1 + (0.55 − 1) × 0.6 = 0.73 per channel.
            Host.AssertColor(Color.Lerp(White, new Color(0.55f, 0.55f, 0.55f), 0.6f), Host.Top(Shown("40")));
            Host.AssertColor(new Color(1f, 0.92f, 0.2f), Host.Top(Shown("30")));
            Host.AssertColor(new Color(1f, 0.95f, 0.45f), Host.Top(Shown("60!")));
            // The critical size is 30 × 1.12 × 1.9 = 63.84.
            Assert.Equal(30f * 1.12f * 1.9f, Shown("60!").fontSize, 3);
            Host.AssertColor(new Color(0.95f, 0.9f, 0.75f), Host.Top(Shown("EVADE")));
            Host.AssertColor(new Color(0.45f, 1f, 0.45f), Host.Top(Shown("+25")));
            Assert.Empty(DamageText.instance.m_worldTexts);
        }

        /// <summary>
        /// 30 physical and 50 fire land 0.1 apart. Separate keeps two labels, and Total merges them
        /// into one 80 in the fire colour.
        /// </summary>
        [Fact]
        public void ElementPartsAreDrawnSeparateTotalOrTotalWithParts()
        {
            using var host = new Host();
            void Split()
            {
                // Each round starts 2 s on, so the previous labels are gone.
                Host.Play(2f);
                Text(100, Spot(3), "30");
                Text(116, Spot(3) + Vector3.up * 0.1f, "50");
                Host.Frame();
            }

            Plugin.Parts.Value = ElementParts.Separate;
            Split();
            Assert.Equal(new[] { "30", "50" }, Host.Numbers().Select(n => n.text).OrderBy(t => t));

            Plugin.Parts.Value = ElementParts.Total;
            Split();
            Host.AssertColor(Fire, Host.Top(Shown("80")));
            Assert.Single(Host.Numbers());

            Plugin.Parts.Value = ElementParts.TotalWithParts;
            Split();
            Transform total = Shown("80").transform;
            string parts = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.transform.parent == total).text;
            // TotalWithParts adds a child label with each part in its own colour. FF8A3D is the
            // fire colour in hex (0.54 × 255 ≈ 0x8A, 0.24 × 255 ≈ 0x3D).
            Assert.Equal("<color=#FFFFFF>30</color>  <color=#FF8A3D>50</color>", parts);
        }

        /// <summary>
        /// A text 90 away is past MaxDistance and not shown. The canvas turns off while the
        /// inventory is open or the user hides the HUD.
        /// </summary>
        [Fact]
        public void NumbersKeepToTheCapTheDistanceAndHideInMenus()
        {
            using var host = new Host();
            Assert.Equal(Plugin.MaxDistance.Value, DamageText.instance.m_maxTextDistance);
            Text(0, new Vector3(0f, 1f, 90f), "7");
            Host.Frame();
            Assert.Empty(Host.Numbers());

            Text(0, Spot(3), "8");
            Host.Frame();
            Assert.Single(Host.Numbers());
            Canvas canvas = Resources.FindObjectsOfTypeAll<Canvas>().Single(c => c.name == "TelneVia Numbers");
            InventoryGui.m_visible = true;
            Host.Frame();
            Assert.False(canvas.enabled);
            InventoryGui.m_visible = false;
            Hud.m_userHidden = true;
            Host.Frame();
            Assert.False(canvas.enabled);
            Hud.m_userHidden = false;
            Host.Frame();
            Assert.True(canvas.enabled);

            Host.Play(1.5f);
            Plugin.MaxNumbers.Value = 10;
            for (int i = 1; i <= 12; i++) Text(0, Spot(i), i.ToString());
            Host.Frame();
            // With the cap at 10, twelve texts leave 3 to 12, so the two added first are dropped.
            Assert.Equal(Enumerable.Range(3, 10), Host.Numbers().Select(n => int.Parse(n.text)).OrderBy(i => i));

            Plugin.NumbersOn.Value = false;
            Host.Frame();
            // Turning NumbersOn off gives the game back its own distance of 30.
            Assert.Equal(30f, DamageText.instance.m_maxTextDistance);
        }

        /// <summary>
        /// The wolf takes 100, then a fatal 50 at 0.1 s, so its earlier 100 also turns to the kill
        /// colour and grows to 30 × 1.5 = 45. The boar's fatal 30 comes at 0.3 s, more than a
        /// quarter second after its 120, so only the 30 is marked.
        /// </summary>
        [Fact]
        public void DeathWithinAQuarterSecondMarksTheNumbersAsAKill()
        {
            using var host = new Host();
            Character wolf = World.Spawn("Wolf", 150f, new Vector3(-2f, 0f, 5f));
            Character boar = World.Spawn("Boar", 150f, new Vector3(2f, 0f, 5f));
            Plugin.HeavyThreshold.Value = 0f;

            host.Melee(wolf, host.Hit(wolf, 100f));
            host.Melee(boar, host.Hit(boar, 120f));
            Host.Frame();
            Host.AssertColor(White, Host.Top(Shown("100")));
            Host.Play(0.1f);
            host.Melee(wolf, host.Hit(wolf, 50f));
            Host.Play(0.2f);
            host.Melee(boar, host.Hit(boar, 30f));
            Host.Frame();

            Host.AssertColor(Kill, Host.Top(Shown("100")));
            Host.AssertColor(Kill, Host.Top(Shown("50")));
            Assert.Equal(30f * 1.5f, Shown("100").fontSize, 3);
            Host.AssertColor(White, Host.Top(Shown("120")));
            Host.AssertColor(Kill, Host.Top(Shown("30")));
        }
    }
}
