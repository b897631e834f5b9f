/*
 * Holds receipt type codes and a single response code as short string constants.
 */
namespace App.Data
{
    using System.ComponentModel.DataAnnotations;

    internal static class ReceiptTypes
    {
        public const string PmbCode  = "PMB";
        public const string BcCode = "BC";
    }

    internal static class ResponseCodes
    {
        public const string CodeR = "R";
    }
}
