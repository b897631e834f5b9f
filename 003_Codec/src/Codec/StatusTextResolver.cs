/*
 * Maps a ResultKind to the localized status text shown for it.
 */
using IngenicoLibrary;
using IngenicoLibrary.Structures;

namespace Codec
{
    internal static class StatusTextResolver
    {
        private const string IndicatorT = "T";
        private const string IndicatorB = "B";
        private const string IndicatorI = "I";

        internal static string ResolveStatusText(ResultKind kind)
        {
            // Standby and any kind without its own case share the same text, so a new ResultKind
            // value shows that text until a case is added.
            switch (kind)
            {
                case ResultKind.Standby:
                    return Localization.StringTable.CachedText696();
                case ResultKind.Running:
                    return Localization.StringTable.CachedText132();
                case ResultKind.Stopped:
                    return Localization.StringTable.CachedText693();
                default:
                    return Localization.StringTable.CachedText696();
            }
        }
    }
}
