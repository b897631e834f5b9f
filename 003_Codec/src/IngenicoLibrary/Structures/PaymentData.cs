/*
 * Holds the card and terminal details gathered for one payment, with flags for signature capture,
 * online state and data validity. The constructor and ClearData set the same start values: empty
 * strings, false flags, and a localized default for the chip reader status. ClearData lets one
 * instance be reused between payments, but leaves IsOnline as it was.
 */
using System;

namespace IngenicoLibrary.Structures
{
    public class PaymentData
    {
        /// <summary>
        /// Each string field starts as empty rather than null, so readers can compare with
        /// string.Empty, though the setters accept null later.
        /// </summary>
        private string cardReadType;
        private string accountNumber;
        private string cardSource;
        private string track1;
        private string track2;
        private string track3;
        private string cardName;
        private string cardExp;
        private string terminalSerialNumber;
        /// <summary>
        /// The only string whose start value is not empty; it comes from the string table, so its
        /// text depends on the loaded localization.
        /// </summary>
        private string chipCardReaderStatus;
        private string serviceCode;
        private string entryMode;
        private string applicationId;
        /// <summary>
        /// The flags are independent; nothing in this class keeps them consistent with each other
        /// or with the card fields.
        /// </summary>
        private bool signatureReadyForProcessing;
        private bool requestingSignature;
        private bool isOnline;
        private bool invalidPaymentData;

        /// <summary>
        /// Assigns through the properties, so any logic added to a setter also runs here.
        /// </summary>
        public PaymentData()
        {
            CardReadType = string.Empty;
            AccountNumber = string.Empty;
            CardSource = string.Empty;
            Track1 = string.Empty;
            Track2 = string.Empty;
            Track3 = string.Empty;
            CardName = string.Empty;
            CardExp = string.Empty;
            TerminalSerialNumber = string.Empty;
            ChipCardReaderStatus = Localization.StringTable.CachedText17();
            ServiceCode = string.Empty;
            EntryMode = string.Empty;
            ApplicationId = string.Empty;
            SignatureReadyForProcessing = false;
            RequestingSignature = false;
            // IsOnline is set to false only here; ClearData leaves it alone.
            IsOnline = false;
            InvalidPaymentData = false;
        }

        public string CardReadType
        {
            get { return cardReadType; }
            set { cardReadType = value; }
        }

        public string AccountNumber
        {
            get { return accountNumber; }
            set { accountNumber = value; }
        }

        public string CardSource
        {
            get { return cardSource; }
            set { cardSource = value; }
        }

        public string Track1
        {
            get { return track1; }
            set { track1 = value; }
        }

        public string Track2
        {
            get { return track2; }
            set { track2 = value; }
        }

        public string Track3
        {
            get { return track3; }
            set { track3 = value; }
        }

        public string CardName
        {
            get { return cardName; }
            set { cardName = value; }
        }

        public string CardExp
        {
            get { return cardExp; }
            set { cardExp = value; }
        }

        public string TerminalSerialNumber
        {
            get { return terminalSerialNumber; }
            set { terminalSerialNumber = value; }
        }

        public string ChipCardReaderStatus
        {
            get { return chipCardReaderStatus; }
            set { chipCardReaderStatus = value; }
        }

        public string ServiceCode
        {
            get { return serviceCode; }
            set { serviceCode = value; }
        }

        public string EntryMode
        {
            get { return entryMode; }
            set { entryMode = value; }
        }

        public string ApplicationId
        {
            get { return applicationId; }
            set { applicationId = value; }
        }

        public bool SignatureReadyForProcessing
        {
            get { return signatureReadyForProcessing; }
            set { signatureReadyForProcessing = value; }
        }

        public bool RequestingSignature
        {
            get { return requestingSignature; }
            set { requestingSignature = value; }
        }

        public bool IsOnline
        {
            get { return isOnline; }
            set { isOnline = value; }
        }

        public bool InvalidPaymentData
        {
            get { return invalidPaymentData; }
            set { invalidPaymentData = value; }
        }

        /// <summary>
        /// Resets the card fields and the signature and validity flags to the constructor's values
        /// but keeps IsOnline, so an online state set earlier survives the reset.
        /// </summary>
        public void ClearData()
        {
            CardReadType = string.Empty;
            AccountNumber = string.Empty;
            CardSource = string.Empty;
            Track1 = string.Empty;
            Track2 = string.Empty;
            Track3 = string.Empty;
            CardName = string.Empty;
            CardExp = string.Empty;
            TerminalSerialNumber = string.Empty;
            // Reset to the same localized default as the constructor rather than to empty.
            ChipCardReaderStatus = Localization.StringTable.CachedText17();
            ServiceCode = string.Empty;
            EntryMode = string.Empty;
            ApplicationId = string.Empty;
            SignatureReadyForProcessing = false;
            RequestingSignature = false;
            InvalidPaymentData = false;
        }
    }
}
