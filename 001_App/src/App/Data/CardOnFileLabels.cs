/*
 * Holds one display label as a constant, ending in PMB.
 */
namespace App.Data
{
    using System.ComponentModel.DataAnnotations;

    internal static class CardOnFileLabels
    {
        public const string CardOnFileLabel = "Card on File - PMB";
    }
}
