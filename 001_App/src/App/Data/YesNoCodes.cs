/*
 * Holds the one-letter codes for yes and no as constants.
 */
namespace App.Data
{
    using System.ComponentModel.DataAnnotations;

    internal static class YesNoCodes
    {
        public const string YesCode = "Y";
        public const string NoCode = "N";
    }
}
