/*
 * Holds the payment-type labels. All but the last two end in PMB, so a suffix test on PMB misses
 * the posting and online bill-pay labels.
 */
namespace App.Data
{
    using System.ComponentModel.DataAnnotations;

    internal static class PaymentLabels
    {
        public const string VisaLabel = "Visa PMB";
        public const string McLabel = "MC PMB";
        public const string AmexLabel = "AMEX PMB";
        public const string DiscoverLabel = "Discover PMB";
        public const string CashLabel = "Cash PMB";
        public const string AchLabel = "ACH PMB";
        public const string RhPostingLabel = "ALREVIO Payment Posting";
        public const string OnlineBillPayLabel = "Online BillPay";
    }
}
