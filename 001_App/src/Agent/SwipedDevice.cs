// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedType.Global

namespace Agent
{
    /// <summary>
    /// The model codes line up one for one with the display names in TerminalModels; for example,
    /// L5000Code goes with Lane5000Name.
    /// </summary>
    internal static class TerminalModelCodes
    {
        public const string Isc250Code = "iSC250";
        public const string L7000Code = "L7000";
        public const string L5000Code = "L5000";
        public const string L3000Code = "L3000";
    }

    /// <summary>
    /// A new terminal model needs an entry in both classes.
    /// </summary>
    internal static class TerminalModels
    {
        public const string Isc250Name = "Ingenico iSC250";
        public const string Lane7000Name = "Ingenico Lane 7000";
        public const string Lane5000Name = "Ingenico Lane 5000";
        public const string Lane3000Name = "Ingenico Lane 3000";
    }
}
