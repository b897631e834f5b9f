/*
 * Holds two one-letter service codes as string constants.
 */
namespace App.Data
{
    using System.ComponentModel.DataAnnotations;

    internal static class ServiceCodes
    {
        public const string CodeA = "A";
        public const string CodeI = "I";
    }
}
