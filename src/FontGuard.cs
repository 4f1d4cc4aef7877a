using System;
using System.Reflection;
using HarmonyLib;

namespace TelneVia
{
    // Sets another plugin's font-replacement busy flag while this plugin's own
    // text is being set up, so that text is left as it is.
    internal static class FontGuard
    {
        private static FieldInfo _busy;
        private static bool _looked;

        /// <summary>
        /// The lookup runs only once. Without that plugin, or if its field is not a static bool,
        /// Enter and Exit do nothing.
        /// </summary>
        internal static void Enter()
        {
            if (!_looked)
            {
                _looked = true;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Plugin.DranezaFixesGuid))
                {
                    Type fonts = AccessTools.TypeByName("PathOfDranezaFixes.UiFonts");
                    FieldInfo field = fonts != null ? AccessTools.Field(fonts, "_busy") : null;
                    _busy = field != null && field.IsStatic && field.FieldType == typeof(bool)
                        ? field : null;
                }
            }
            if (_busy != null)
            {
                _busy.SetValue(null, true);
            }
        }

        /// <summary>
        /// The flag is a plain bool, not a count, so a nested Exit clears it for the outer caller
        /// too.
        /// </summary>
        internal static void Exit()
        {
            if (_busy != null)
            {
                _busy.SetValue(null, false);
            }
        }
    }
}
