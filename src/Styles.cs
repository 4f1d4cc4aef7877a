/*
 * Four closed sets of named choices, for crit motion, text effect, number motion and flash.
 */
namespace TelneVia
{
    internal enum CritMotion { Slam, Pop, SameAsNumbers }
    internal enum TextEffect { None, Shadow, Glow }
    internal enum NumberMotion { Rise, Arc, Fountain, Pop, Stack, Float }
    internal enum FlashStyle { Both, Brighten, Overlay }
}
