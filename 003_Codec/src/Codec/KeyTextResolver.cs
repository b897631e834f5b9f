/*
 * Turns a key code string into localized text for display. Each of eight codes is looked up in the
 * string table, and any other code gets one default text.
 */
using IngenicoLibrary.Structures;

namespace Codec
{
    internal static class KeyTextResolver
    {
        /// <summary>
        /// These constants name the codes, but the switch below matches string literals, so
        /// changing a constant does not change which text a code gets.
        /// </summary>
        internal const string KeyCode0 = "0";
        internal const string KeyCode1 = "1";
        internal const string KeyCode2 = "2";
        internal const string KeyCode3 = "3";
        internal const string KeyCode4 = "4";
        internal const string KeyCode7 = "7";
        internal const string KeyCode8 = "8";
        internal const string KeyCode9 = "9";

        internal static string ResolveKeyText(string keyCode)
        {
            switch (keyCode)
            {
                case "0":
                    return Localization.StringTable.CachedText863();
                case "1":
                    return Localization.StringTable.CachedText775();
                case "2":
                    return Localization.StringTable.CachedText776();
                case "3":
                    return Localization.StringTable.CachedText777();
                case "4":
                    return Localization.StringTable.CachedText864();
                case "7":
                    return Localization.StringTable.CachedText779();
                case "8":
                    return Localization.StringTable.CachedText780();
                case "9":
                    return Localization.StringTable.CachedText781();
                // Codes not listed, such as "5", "6", an empty string or null, all get this
                // default text; a switch on a null string reaches default without throwing.
                default:
                    return Localization.StringTable.CachedText865();
            }
        }
    }
}
