// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedType.Global

namespace Agent
{
    /// <summary>
    /// These are the lowercase prefixes that start each CardEntryModes value.
    /// </summary>
    internal static class CardReaderTypes
    {
        public const string EmvType = "emv";
        public const string MsrType = "msr";
    }
}
