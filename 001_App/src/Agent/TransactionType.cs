// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedType.Global

namespace Agent
{
    /// <summary>
    /// The auth values are built as auth, then Requested, Approved, ApprovedWithSignature or
    /// Declined, then ChipCard or SwipeCard.
    /// </summary>
    internal static class TransactionStatusNames
    {
        public const string AmountRequestedStatus = "amountRequested";
        public const string AmountRejectedStatus = "amountRejected";
        public const string ChipCardReadErrorStatus = "chipCardReadError";
        public const string AuthRequestedChipCardStatus = "authRequestedChipCard";
        public const string AuthApprovedChipCardStatus = "authApprovedChipCard";
        public const string AuthApprovedWithSignatureChipCardStatus = "authApprovedWithSignatureChipCard";
        /// <summary>
        /// This value puts ChipCard before the WithVaultSig part, the reverse of the order used by
        /// AuthApprovedWithSignatureChipCard. Copy it exactly rather than building it from the
        /// pattern.
        /// </summary>
        public const string AuthApprovedChipCardWithVaultSigStatus = "authApprovedChipCardWithVaultSig";
        public const string AuthDeclinedChipCardStatus = "authDeclinedChipCard";
        public const string AuthRequestedSwipeCardStatus = "authRequestedSwipeCard";
        public const string AuthApprovedSwipeCardStatus = "authApprovedSwipeCard";
        public const string AuthApprovedWithSignatureSwipeCardStatus = "authApprovedWithSignatureSwipeCard";
        public const string AuthDeclinedSwipeCardStatus = "authDeclinedSwipeCard";
        public const string AuthorizingStatus = "authorizing";
        public const string SignatureRequestedStatus = "signatureRequested";
        public const string SignatureCapturedStatus = "signatureCaptured";
        public const string TransactionCancelledStatus = "transactionCancelled";
        public const string ExceptionStatus = "exception";
    }

    /// <summary>
    /// Each entry mode joins a reader type, emv or msr as in CardReaderTypes, with how the card was
    /// read; for example, msrswiped is msr followed by swiped.
    /// </summary>
    internal static class CardEntryModes
    {
        public const string EmvSwiped = "emvswiped";
        public const string EmvTapped = "emvtapped";
        public const string EmvQuickChip = "emvquickchip";
        public const string MsrSwiped = "msrswiped";
        public const string MsrTapped = "msrtapped";
    }
}
