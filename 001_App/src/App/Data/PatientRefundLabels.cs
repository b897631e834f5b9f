/*
 * Holds one display label as a constant, ending in PMB.
 */
namespace App.Data
{
    internal static class PatientRefundLabels
    {
        public const string PatientRefundLabel = "Patient Refund - PMB";
    }
}
