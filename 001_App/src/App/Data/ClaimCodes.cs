/*
 * Holds three one-letter claim codes as string constants.
 */
namespace App.Data
{
    internal static class ClaimCodes
    {
        public const string CodeA = "A";
        public const string CodeC = "C";
        public const string CodeP = "P";
    }
}
