/*
 * Three enums of choices: thousands separator, element part display, and number role.
 */
namespace TelneVia
{
    internal enum Thousands { None, Comma, Dot, Space }
    internal enum ElementParts { Separate, Total, TotalWithParts }

    internal enum NumberRole
    {
        Damage, Taken, Heal, Blocked, Shield, Word, TooHard, Bonus
    }
}
