// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedType.Global

namespace Agent
{
    /// <summary>
    /// The code is held as a string, so compare it as text, not as a number.
    /// </summary>
    internal static class ReasonCodes
    {
        public const string ReasonCode = "91";
    }
}
