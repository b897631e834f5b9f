/*
 * Declares the callback signatures the library uses to report connection changes, card events,
 * authorization steps, signature capture, cancellation and errors to its caller. Card and
 * transaction data cross this boundary as plain strings, plus one dictionary, some bool flags and
 * an exception.
 */
using System;
using System.Collections.Generic;

namespace IngenicoLibrary.External
{
    public delegate void ConnectedCallback();

    public delegate void ConnectionFailedCallback(string error);

    public delegate void DisconnectedCallback();

    public delegate void MsrCardWaitingOnAmountCallback(string paymentTypeSelected, string requestCounter, string accountNumber);

    public delegate void EmvCardInsertedCallback();

    public delegate void MsrAuthRequestedCallback(
        string encryptedTrackData,
        string encryptedKsn,
        string maskedTrack1,
        string maskedTrack2,
        string entryMode,
        string serviceCode,
        string terminalSerialNumber,
        string posTransactionNumber,
        string accountNumber,
        string firstName,
        string lastName,
        string expire,
        string fallBackReason,
        string msrTags
    );

    /// <summary>
    /// This is the only delegate here that returns a value. If several handlers are attached, the
    /// invoker receives only the last handler's bool.
    /// </summary>
    public delegate bool EmvChipCardDataCapturedCallback(
        string encryptedTrack,
        string encryptedKsn,
        string verificationMethod,
        string entryMode,
        string emvTags,
        string pinBlockWKsn,
        string terminalSerialNumber,
        string posTransactionNumber
    );

    /// <summary>
    /// Offline receipt data arrives as a string dictionary. The isTap flag separates a contactless
    /// decline from an inserted-card decline.
    /// </summary>
    public delegate void TransactionDeclinedByChipCallback(Dictionary<string, string> offlineReceiptData, bool isTap);

    public delegate void EmvChipCardAuthResultRequestedCallback();

    public delegate void TransactionCanceledCallback(string emvTags);

    public delegate void SignatureRequestedCallback();

    public delegate void SignatureStringCapturedCallback(string imageBase64);

    public delegate void EmvCardRemovedCallback();

    public delegate void EmvCardReadCallback(
        string applicationId,
        string applicationLabel,
        string maskedCardNumber,
        string cardExpireDate,
        string firstName,
        string lastName
    );

    /// <summary>
    /// canRetry tells the handler whether another read attempt may follow this error.
    /// </summary>
    public delegate void EmvCardReadErrorCallback(bool canRetry);

    public delegate void ProcessingExceptionCallback(Exception ex);

    public delegate void AmountRejectedCallback();
}
