/*
 * Reads parameters and tag values from the terminal SDK, reached through the owning
 * TerminalLibrary, and turns them into out values, dictionaries or a PaymentData object. Each
 * public method pulls one group of values with GetParam or the tag readers, and several check a
 * status field first, throwing an Exception with a table text when it is unexpected. ReadTagParams
 * and ReadAllParams drain queued values for a message or parameter; the EMV readers use them to
 * get a tag dictionary plus a hex string of the other tags. Some paths also act on the terminal by
 * showing messages, resetting it or starting an EMV transaction.
 */
using Common.Log;
using Localization;
using IngenicoLibrary;
using IngenicoLibrary.Structures;
using RBA_SDK;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Codec
{
  /// <summary>
  /// Holds no state beyond the terminal it was built with; every read goes through that terminal's
  /// SDK, so results depend on what earlier calls left on the terminal.
  /// </summary>
  internal class TerminalParameterReader
  {
    private readonly TerminalLibrary terminal;

    public TerminalParameterReader(TerminalLibrary terminal) => this.terminal = terminal;

    /// <summary>
    /// Looks the SDK up on each call instead of caching it, so a replaced RbaSdk on the terminal is
    /// used by the next read.
    /// </summary>
    private RBA_API.RBASDK Sdk() => this.terminal.RbaSdk;

    public void ReadTerminalId(out string terminalId) => terminalId = this.Sdk().GetParam(PARAMETER_ID.TML_CONNECT_STATUS);

    /// <summary>
    /// Fills all three out values before any check, then returns when either the success code or
    /// the status code equals the expected text. Which text is expected depends on the terminal
    /// application name. When neither matches it throws.
    /// </summary>
    public void CheckTerminalCredentials(out string readerId, out string statusMessage, out string helpText)
    {
      readerId = this.Sdk().GetParam(PARAMETER_ID.TML_READER_ID);
      string successCode = this.Sdk().GetParam(PARAMETER_ID.TML_SUCCESS_CODE);
      string statusCode = this.Sdk().GetParam(PARAMETER_ID.TML_STATUS);
      statusMessage = this.Sdk().GetParam(PARAMETER_ID.TML_STATUS_MESSAGE);
      helpText = this.Sdk().GetParam(PARAMETER_ID.TML_HELP_TEXT);
      // One application name has its own accepted code; every other name falls through to the
      // shared check below.
      if (this.terminal.TerminalApplicationName == StringTable.CachedText84())
      {
        if (successCode == StringTable.CachedText46() || statusCode == StringTable.CachedText46())
          return;
        throw new Exception(StringTable.CachedText730());
      }
      if (successCode == StringTable.CachedText87() || statusCode == StringTable.CachedText87())
        return;
      throw new Exception(StringTable.CachedText730());
    }

    /// <summary>
    /// Reports a ready signature when the card-inserted parameter equals either of two texts. In
    /// that case it also raises the terminal's SignatureReadyForProcessing flag and soft-resets the
    /// terminal before returning.
    /// </summary>
    public void ProcessSignatureStatus(out bool signatureReady)
    {
      string param = this.Sdk().GetParam(PARAMETER_ID.TML_CARD_INSERTED);
      if (param == StringTable.CachedText46() || param == StringTable.CachedText89())
      {
        signatureReady = true;
        this.terminal.SignatureReadyForProcessing = true;
        this.terminal.SoftReset(StringTable.CachedText731());
      }
      else
        signatureReady = false;
    }

    /// <summary>
    /// Reads the reader type, card source and three tracks, lets CheckReaderStatus flag problems,
    /// then either rejects an empty read or hands off to BuildPaymentData. A flag set by
    /// CheckReaderStatus does not stop the hand-off; it is carried into the returned object.
    /// </summary>
    public PaymentData ReadPaymentData()
    {
      string readerType = this.Sdk().GetParam(PARAMETER_ID.TML_CARD_READER_TYPE);
      string cardSource = this.Sdk().GetParam(PARAMETER_ID.TML_CARD_SOURCE);
      string track1 = this.Sdk().GetParam(PARAMETER_ID.TML_TRACK1);
      string track2 = this.Sdk().GetParam(PARAMETER_ID.TML_TRACK2);
      string track3 = this.Sdk().GetParam(PARAMETER_ID.TML_TRACK3);
      PaymentData paymentData = new PaymentData();
      this.CheckReaderStatus(readerType, cardSource, ref paymentData);
      // && binds tighter than ||, so this is two cases: either of the first two card sources with
      // all three tracks empty, or the third source with all tracks empty and a reader type other
      // than one excluded value. Example: the third source with empty tracks and that excluded
      // reader type goes on to BuildPaymentData.
      if ((cardSource == StringTable.CachedText143() || cardSource == StringTable.CachedText17()) && string.IsNullOrEmpty(track1) && string.IsNullOrEmpty(track2) && string.IsNullOrEmpty(track3) || cardSource == StringTable.CachedText144() && string.IsNullOrEmpty(track1) && string.IsNullOrEmpty(track2) && string.IsNullOrEmpty(track3) && readerType != StringTable.CachedText693())
      {
        Log.WriteInfoLog(StringTable.CachedText732());
        // The terminal is hard-reset here, and the returned object carries only the invalid flag
        // plus anything CheckReaderStatus set.
        this.terminal.HardReset(false);
        paymentData.InvalidPaymentData = true;
        return paymentData;
      }
      return this.BuildPaymentData(cardSource, readerType, track1, track2, track3, paymentData);
    }

    /// <summary>
    /// Brackets both reads with LockParam and UnlockParam, and the reads must stay between the two
    /// calls. The error ids returned by GetParam are not checked.
    /// </summary>
    public void ReadLockedParams(out string operationCode, out string replyMessage)
    {
      this.Sdk().LockParam();
      ERROR_ID errorId;
      replyMessage = this.Sdk().GetParam(PARAMETER_ID.TML_EXTENDED_REPLY_MESSAGE, out errorId);
      operationCode = this.Sdk().GetParam(PARAMETER_ID.TML_INT_OPERATION_CODE, out errorId);
      this.Sdk().UnlockParam();
    }

    /// <summary>
    /// Starts every output empty or false, reads the EMV data tags once, then fills each output
    /// only when its tag is present, so a missing tag leaves the default in place instead of
    /// throwing. A found application id is also stored on the terminal.
    /// </summary>
    public void ReadApplicationInfo(
      out string applicationId,
      out string applicationLabel,
      out string accountNumber,
      out string expirationDate,
      out string firstName,
      out string lastName,
      out bool emvTagPresent)
    {
      applicationId = string.Empty;
      applicationLabel = string.Empty;
      accountNumber = string.Empty;
      expirationDate = string.Empty;
      firstName = string.Empty;
      lastName = string.Empty;
      emvTagPresent = false;
      // The raw-tag string is discarded; only the dictionary keyed by formatted tag id is used
      // here.
      Dictionary<string, byte[]> tags = this.ReadTagParams(MESSAGE_ID.RBA_TML_EMV_DATA_GET_REQUEST, out string _);
      byte[] value;
      if (tags.TryGetValue(StringTable.CachedText231(), out value))
      {
        applicationId = CodeHelpers.BytesToHex(value, false).Trim();
        this.terminal.ApplicationId = applicationId;
      }
      // The label comes from the first tag, falling back to the second tag only when the first
      // decodes to an empty string. A label containing the marker text is replaced with a fixed
      // label.
      if (tags.TryGetValue(StringTable.CachedText301(), out value))
      {
        applicationLabel = Encoding.UTF8.GetString(value);
        if (string.IsNullOrEmpty(applicationLabel) && tags.TryGetValue(StringTable.CachedText203(), out value))
          applicationLabel = Encoding.UTF8.GetString(value);
        if (applicationLabel.Contains(StringTable.CachedText733()))
          applicationLabel = StringTable.CachedText75();
      }
      else if (tags.TryGetValue(StringTable.CachedText203(), out value))
      {
        applicationLabel = Encoding.UTF8.GetString(value);
        if (applicationLabel.Contains(StringTable.CachedText733()))
          applicationLabel = StringTable.CachedText75();
      }
      if (tags.TryGetValue(StringTable.CachedText232(), out value))
      {
        accountNumber = CodeHelpers.BytesToHex(value, false).Trim();
        // A 16-character account number whose last character matches the pattern is cut to 15
        // characters; any other length, or a non-matching last character, is kept as read.
        if (accountNumber.Length == 16 && Regex.IsMatch(accountNumber.Substring(15, 1), StringTable.CachedText734()))
          accountNumber = accountNumber.Substring(0, 15);
      }
      if (tags.TryGetValue(StringTable.CachedText270(), out value))
        expirationDate = CodeHelpers.BytesToHex(value, false).Trim();
      // Names are split at the first '/': text after it is the first name and text before it the
      // last name, both trimmed. Example: "DOE /JOHN" gives first name "JOHN" and last name "DOE".
      // With no '/' both stay empty. The second tag is tried only when the first is absent.
      if (tags.TryGetValue(StringTable.CachedText269(), out value))
      {
        string str = Encoding.UTF8.GetString(value);
        int startIndex = str.IndexOf('/');
        if (startIndex >= 0)
        {
          firstName = str.Substring(startIndex + 1).Trim();
          lastName = str.Substring(0, startIndex).Trim();
        }
      }
      else if (tags.TryGetValue(StringTable.CachedText295(), out value))
      {
        string str = Encoding.UTF8.GetString(value);
        int startIndex = str.IndexOf('/');
        if (startIndex >= 0)
        {
          firstName = str.Substring(startIndex + 1).Trim();
          lastName = str.Substring(0, startIndex).Trim();
        }
      }
      // Without this tag the method stops here with emvTagPresent false, even when other outputs
      // were filled.
      if (!tags.TryGetValue(StringTable.CachedText735(), out byte[] _))
        return;
      emvTagPresent = true;
      // The fallback application id tag is read only when the first one gave an empty result.
      if (applicationId.Length > 0)
        return;
      if (!tags.TryGetValue(StringTable.CachedText217(), out value))
        return;
      applicationId = CodeHelpers.BytesToHex(value, false).Trim();
      this.terminal.ApplicationId = applicationId;
    }

    /// <summary>
    /// Gathers transaction results from the EMV data-set tags: a format code chosen from status and
    /// flag tags, hex or UTF-8 values for each result tag, and the raw string of the remaining
    /// tags. resultCode starts at a table default rather than empty, and the method throws when
    /// neither tags nor parameters were queued.
    /// </summary>
    public void ReadEmvTransactionData(
      out string transactionCode,
      out string responseText,
      out string transactionData,
      out string verificationMethod,
      out string transactionStatus,
      out string recordFourth,
      out string recordFirst,
      out string formatCode,
      out string rawTagData,
      out string reserved,
      out bool verificationRequired,
      out string resultCode)
    {
      transactionCode = string.Empty;
      responseText = string.Empty;
      transactionData = string.Empty;
      verificationMethod = string.Empty;
      transactionStatus = string.Empty;
      recordFourth = string.Empty;
      recordFirst = string.Empty;
      formatCode = string.Empty;
      rawTagData = string.Empty;
      reserved = string.Empty;
      verificationRequired = false;
      resultCode = StringTable.CachedText0();
      Dictionary<string, byte[]> tags = this.ReadTagParams(MESSAGE_ID.RBA_TML_EMV_DATA_SET_REQUEST, out string status);
      Dictionary<string, string> parameters = this.ReadAllParams(PARAMETER_ID.TML_EMV_DATA_SET_REQUEST);
      if (tags.Count <= 0 && parameters.Count <= 0)
        throw new Exception(StringTable.CachedText736());
      // Format code rules, in order: a first status tag goes through TryDetectFormat, which may
      // rewrite the bytes, and a failure shows a message, hard-resets the terminal and throws.
      // Without it, a second status tag whose first byte is the character '0' gives the default
      // code only when all five flag tags exist and each starts with '0', else the alternate code;
      // every other case gives the default.
      if (tags.TryGetValue(StringTable.CachedText331(), out byte[] statusBytes))
      {
        if (!CodeHelpers.TryDetectFormat(ref statusBytes, out formatCode))
        {
          this.terminal.DisplayMessage(StringTable.CachedText737(), 5);
          this.terminal.HardReset(false);
          throw new Exception(StringTable.CachedText738());
        }
      }
      else if (!tags.TryGetValue(StringTable.CachedText739(), out statusBytes))
        formatCode = StringTable.CachedText726();
      else if (Convert.ToChar(statusBytes[0]) == '0')
      {
        tags.TryGetValue(StringTable.CachedText740(), out byte[] firstFlag);
        tags.TryGetValue(StringTable.CachedText741(), out byte[] secondFlag);
        tags.TryGetValue(StringTable.CachedText735(), out byte[] thirdFlag);
        tags.TryGetValue(StringTable.CachedText742(), out byte[] fourthFlag);
        tags.TryGetValue(StringTable.CachedText743(), out byte[] fifthFlag);
        // A missing flag tag counts the same as a flag not starting with '0' and selects the
        // alternate code.
        if (fifthFlag != null && fourthFlag != null && thirdFlag != null && secondFlag != null && firstFlag != null && Convert.ToChar(firstFlag[0]) == '0' && Convert.ToChar(secondFlag[0]) == '0' && Convert.ToChar(thirdFlag[0]) == '0' && Convert.ToChar(fourthFlag[0]) == '0' && Convert.ToChar(fifthFlag[0]) == '0')
          formatCode = StringTable.CachedText726();
        else
          formatCode = StringTable.CachedText54();
      }
      else
        formatCode = StringTable.CachedText726();
      if (tags.TryGetValue(StringTable.CachedText321(), out byte[] value))
        resultCode = CodeHelpers.BytesToHex(value, false);
      if (tags.TryGetValue(StringTable.CachedText313(), out value))
        transactionCode = CodeHelpers.BytesToHex(value, false);
      if (tags.TryGetValue(StringTable.CachedText342(), out value))
        responseText = Encoding.UTF8.GetString(value);
      rawTagData = status;
      if (tags.TryGetValue(StringTable.CachedText316(), out value))
        transactionData = CodeHelpers.BytesToHex(value, false);
      if (tags.TryGetValue(StringTable.CachedText336(), out value))
      {
        verificationMethod = CodeHelpers.BytesToHex(value, false);
        // Any of three method values marks that verification is required; other values leave it
        // false.
        if (verificationMethod == StringTable.CachedText744() || verificationMethod == StringTable.CachedText223() || verificationMethod == StringTable.CachedText215())
          verificationRequired = true;
      }
      if (tags.TryGetValue(StringTable.CachedText341(), out value))
        transactionStatus = CodeHelpers.BytesToHex(value, false);
      // These two checks run after the rules above and override them; the second runs last, so
      // when both tags match, its code wins.
      if (tags.TryGetValue(StringTable.CachedText745(), out value) && CodeHelpers.BytesToHex(value, false) == StringTable.CachedText87())
        formatCode = StringTable.CachedText727();
      if (tags.TryGetValue(StringTable.CachedText740(), out value) && CodeHelpers.BytesToHex(value, false) == StringTable.CachedText87())
        formatCode = StringTable.CachedText54();
      if (!tags.TryGetValue(StringTable.CachedText746(), out value))
        return;
      // Expects at least four ':'-separated fields; only the first and fourth are kept, and
      // without the tag both stay empty.
      string[] fields = Encoding.UTF8.GetString(value).Split(':');
      recordFirst = fields[0];
      recordFourth = fields[3];
    }

    /// <summary>
    /// Checks the batch status, reads the transaction-info tags, and builds cardDetails only when a
    /// response code tag is present and differs from one excluded value. On return cardDetails is
    /// never null; in the other cases it is an empty dictionary.
    /// </summary>
    public void ReadCardDataDictionary(
      out string firstText,
      out string secondText,
      out string formatCode,
      out string rawTagData,
      out bool verificationRequired,
      out string responseCode,
      out Dictionary<string, string> cardDetails)
    {
      firstText = string.Empty;
      secondText = string.Empty;
      formatCode = string.Empty;
      rawTagData = string.Empty;
      verificationRequired = false;
      responseCode = StringTable.CachedText0();
      string param = this.Sdk().GetParam(PARAMETER_ID.TML_INTERNAL_BATCH_STATUS);
      // Any other status aborts the read, with the unexpected value appended to the exception
      // text.
      if (param != StringTable.CachedText45())
        throw new Exception(StringTable.CachedText747() + param);
      Dictionary<string, byte[]> tags = this.ReadTagParams(MESSAGE_ID.RBA_TML_TRANSACTION_INFO_REQUEST, out string status);
      Dictionary<string, string> parameters = this.ReadAllParams(PARAMETER_ID.TML_ACCUM_BATCH_FORMAT_REQUEST);
      if (tags.Count <= 0 && parameters.Count <= 0)
        throw new Exception(StringTable.CachedText748());
      // Unlike ReadEmvTransactionData, a detection failure here throws without showing a message
      // or resetting the terminal.
      if (tags.TryGetValue(StringTable.CachedText331(), out byte[] value))
      {
        if (!CodeHelpers.TryDetectFormat(ref value, out formatCode))
          throw new Exception(StringTable.CachedText749());
      }
      else
        formatCode = StringTable.CachedText726();
      Dictionary<string, string> details = new Dictionary<string, string>();
      if (tags.TryGetValue(StringTable.CachedText321(), out value))
      {
        responseCode = CodeHelpers.BytesToHex(value, false);
        if (responseCode != StringTable.CachedText180())
        {
          // parsedKey starts at a table default and parsedValue empty; both change only when the
          // key-value tag is present and non-empty.
          string parsedKey = StringTable.CachedText750();
          string parsedValue = string.Empty;
          string applicationId = string.Empty;
          string applicationLabel = string.Empty;
          string verificationMethod = string.Empty;
          string tagSummary = string.Empty;
          if (tags.TryGetValue(StringTable.CachedText217(), out value))
            applicationId = CodeHelpers.BytesToHex(value, false);
          if (tags.TryGetValue(StringTable.CachedText301(), out value))
            applicationLabel = Encoding.UTF8.GetString(value);
          if (tags.TryGetValue(StringTable.CachedText336(), out value))
            verificationMethod = CodeHelpers.BytesToHex(value, false);
          // Builds a flat summary by appending, for each listed key in order, the key, a
          // separator, the hex value when the tag exists, and a terminator. A missing tag still
          // appears, with an empty value.
          foreach (string key in new string[]
          {
            StringTable.CachedText241(),
            StringTable.CachedText227(),
            StringTable.CachedText235(),
            StringTable.CachedText299(),
            StringTable.CachedText273(),
            StringTable.CachedText276(),
            StringTable.CachedText215(),
            StringTable.CachedText227(),
            StringTable.CachedText240(),
            StringTable.CachedText242(),
            StringTable.CachedText287(),
            StringTable.CachedText288(),
            StringTable.CachedText292(),
            StringTable.CachedText296(),
            StringTable.CachedText297(),
            StringTable.CachedText298(),
            StringTable.CachedText309(),
            StringTable.CachedText320(),
            StringTable.CachedText321(),
            StringTable.CachedText331(),
            StringTable.CachedText333(),
            StringTable.CachedText334()
          })
          {
            tagSummary = $"{tagSummary}{key}{StringTable.CachedText751()}";
            if (tags.TryGetValue(key, out value))
              tagSummary += CodeHelpers.BytesToHex(value, false);
            tagSummary += StringTable.CachedText64();
          }
          if (tags.TryGetValue(StringTable.CachedText752(), out value))
          {
            string keyValueText = Encoding.UTF8.GetString(value);
            if (keyValueText != string.Empty)
              CodeHelpers.TryParseKeyValue(keyValueText, out parsedKey, out parsedValue);
          }
          details.Add(StringTable.CachedText753(), parsedKey);
          details.Add(StringTable.CachedText754(), parsedValue);
          details.Add(StringTable.CachedText755(), applicationId);
          details.Add(StringTable.CachedText756(), applicationLabel);
          details.Add(StringTable.CachedText757(), verificationMethod);
          details.Add(StringTable.CachedText758(), tagSummary);
        }
      }
      cardDetails = details;
      if (tags.TryGetValue(StringTable.CachedText759(), out value))
        firstText = Encoding.UTF8.GetString(value);
      if (tags.TryGetValue(StringTable.CachedText760(), out value))
        secondText = Encoding.UTF8.GetString(value);
      // The same three method values as in ReadEmvTransactionData set verificationRequired; this
      // runs whether or not cardDetails was filled.
      if (tags.TryGetValue(StringTable.CachedText336(), out value))
      {
        string str = CodeHelpers.BytesToHex(value, false);
        if (str == StringTable.CachedText744() || str == StringTable.CachedText223() || str == StringTable.CachedText215())
          verificationRequired = true;
      }
      rawTagData = status;
    }

    /// <summary>
    /// Checks a status parameter, then returns the crypto type, application id, response text and
    /// raw crypto bytes from the extended-reply tags. cryptoData stays null when its tag is absent,
    /// and the other outputs keep their zero or empty defaults.
    /// </summary>
    public void ReadCryptoResponse(out int cryptoType, out string applicationId, out string responseText, out byte[] cryptoData)
    {
      cryptoType = 0;
      applicationId = string.Empty;
      responseText = string.Empty;
      cryptoData = null;
      string param = this.Sdk().GetParam(PARAMETER_ID.TML_STATUS_CHANGED_STATUS);
      if (param != StringTable.CachedText45())
        throw new Exception(StringTable.CachedText761() + param);
      Dictionary<string, byte[]> tags = this.ReadTagParams(MESSAGE_ID.RBA_TML_EMV_EXTENDED_REPLY_TAG_VALUE, out string _);
      Dictionary<string, string> parameters = this.ReadAllParams(PARAMETER_ID.TML_EXTENDED_REPLY_TAG_VALUE_SET_REQUEST);
      if (tags.Count <= 0 && parameters.Count <= 0)
        throw new Exception(StringTable.CachedText762());
      if (tags.TryGetValue(StringTable.CachedText763(), out byte[] value))
        cryptoType = Convert.ToInt32(value[0]);
      if (tags.TryGetValue(StringTable.CachedText217(), out value))
        applicationId = CodeHelpers.BytesToHex(value, false);
      if (tags.TryGetValue(StringTable.CachedText313(), out value))
        responseText = Encoding.UTF8.GetString(value);
      if (!tags.TryGetValue(StringTable.CachedText330(), out value))
        return;
      // The array from the dictionary is handed to the caller as is.
      cryptoData = value;
    }

    /// <summary>
    /// Reads batch id, label, type and data, takes the first batch entry, then fills card fields
    /// from terminal variables, each with a fallback variable when the first is empty after
    /// trimming. Throws when the batch type is not exactly one character or the batch data holds no
    /// entries.
    /// </summary>
    public void ReadTerminalVariables(
      out string batchId,
      out string batchLabel,
      out string entryValue,
      out string entryType,
      out string firstExtra,
      out string secondExtra,
      out string thirdExtra,
      out string accountNumber,
      out string cardName,
      out string cardExpiration,
      out string additionalValue,
      out string batchType,
      out string encodedValue)
    {
      entryValue = string.Empty;
      entryType = string.Empty;
      firstExtra = string.Empty;
      secondExtra = string.Empty;
      thirdExtra = string.Empty;
      accountNumber = string.Empty;
      cardName = string.Empty;
      cardExpiration = string.Empty;
      additionalValue = string.Empty;
      batchType = string.Empty;
      encodedValue = string.Empty;
      batchId = this.Sdk().GetParam(PARAMETER_ID.TML_BATCH_ID);
      batchLabel = this.Sdk().GetParam(PARAMETER_ID.TML_BATCH_LABEL);
      string typeParam = this.Sdk().GetParam(PARAMETER_ID.TML_BATCH_TYPE);
      string batchData = this.Sdk().GetParam(PARAMETER_ID.TML_BATCH_DATA);
      if (typeParam.Length != 1)
        throw new Exception(StringTable.CachedText764());
      batchType = typeParam;
      string[] entries = batchData.Split(new char[1]
      {
        '\u0001'
      }, StringSplitOptions.RemoveEmptyEntries);
      if (entries.Length == 0)
        throw new Exception(StringTable.CachedText186());
      // Only the first entry is used. It needs at least two ':'-separated fields, and four when
      // the code is one of the four listed values, whose fourth field becomes entryValue.
      string[] fields = entries[0].Split(':');
      entryType = fields[0];
      string code = fields[1];
      if (code == StringTable.CachedText87() || code == StringTable.CachedText89() || code == StringTable.CachedText187() || code == StringTable.CachedText110())
        entryValue = fields[3];
      accountNumber = this.terminal.GetTerminalVariable(StringTable.CachedText765(), true).Trim();
      if (accountNumber.Length <= 0)
        accountNumber = this.terminal.GetTerminalVariable(StringTable.CachedText766(), true).Trim();
      if (accountNumber.Length == 16 && Regex.IsMatch(accountNumber.Substring(15, 1), StringTable.CachedText734()))
        accountNumber = accountNumber.Substring(0, 15);
      cardName = this.terminal.GetTerminalVariable(StringTable.CachedText767(), true).Trim();
      if (cardName.Length <= 0)
        cardName = this.terminal.GetTerminalVariable(StringTable.CachedText768(), true).Trim();
      cardExpiration = this.terminal.GetTerminalVariable(StringTable.CachedText769(), true).Trim();
      if (cardExpiration.Length <= 0)
        cardExpiration = this.terminal.GetTerminalVariable(StringTable.CachedText770(), true).Trim();
      string terminalVariable = this.terminal.GetTerminalVariable(StringTable.CachedText183(), true);
      string trimmed = terminalVariable.Trim();
      // Integer division: 10 trimmed characters give 5 and 7 give 3. With fewer than 2 characters
      // halfLength is 0 and encodedValue stays empty; otherwise it is a prefix, the formatted
      // half-length, then the trimmed value.
      int halfLength = trimmed.Length / 2;
      if (halfLength > 0)
        encodedValue = StringTable.CachedText184() + halfLength.ToString(StringTable.CachedText185()) + trimmed;
      // Unlike the card fields above, these values are not trimmed and have no fallback variable.
      additionalValue = this.terminal.GetTerminalVariable(StringTable.CachedText138(), true);
      firstExtra = this.terminal.GetTerminalVariable(StringTable.CachedText771(), true);
      secondExtra = this.terminal.GetTerminalVariable(StringTable.CachedText772(), true);
      thirdExtra = this.terminal.GetTerminalVariable(StringTable.CachedText773(), true);
    }

    /// <summary>
    /// Logs the admin operation status: "0" as info, "1" to "4" and "7" to "9" as errors, each with
    /// its own text; "5", "6" and any other value log nothing.
    /// </summary>
    internal void LogTerminalStatus()
    {
      switch (this.Sdk().GetParam(PARAMETER_ID.TML_ADMIN_OPERATION_STATUS))
      {
        case "0":
          Log.WriteInfoLog(StringTable.CachedText774());
          break;
        case "1":
          Log.WriteErrorLog(StringTable.CachedText775());
          break;
        case "2":
          Log.WriteErrorLog(StringTable.CachedText776());
          break;
        case "3":
          Log.WriteErrorLog(StringTable.CachedText777());
          break;
        case "4":
          Log.WriteErrorLog(StringTable.CachedText778());
          break;
        case "7":
          Log.WriteErrorLog(StringTable.CachedText779());
          break;
        case "8":
          Log.WriteErrorLog(StringTable.CachedText780());
          break;
        case "9":
          Log.WriteErrorLog(StringTable.CachedText781());
          break;
      }
    }

    /// <summary>
    /// Matches the reader type against five values, and each match logs an error and sets
    /// InvalidPaymentData. The first only logs, the second shows a message or hard-resets depending
    /// on the card source, and the other three show a message with a duration argument of 3. An
    /// unmatched type leaves paymentData untouched.
    /// </summary>
    private void CheckReaderStatus(string readerType, string cardSource, ref PaymentData paymentData)
    {
      if (readerType == StringTable.CachedText97())
      {
        Log.WriteErrorLog(StringTable.CachedText783());
        paymentData.InvalidPaymentData = true;
      }
      else if (readerType == StringTable.CachedText87())
      {
        Log.WriteErrorLog(StringTable.CachedText784());
        paymentData.InvalidPaymentData = true;
        // Only this card source gets a message; any other source gets a hard reset with true
        // instead.
        if (cardSource == StringTable.CachedText144())
          this.terminal.DisplayMessage(StringTable.CachedText40(), 3);
        else
          this.terminal.HardReset(true);
      }
      else if (readerType == StringTable.CachedText110())
      {
        Log.WriteErrorLog(StringTable.CachedText785());
        paymentData.InvalidPaymentData = true;
        this.terminal.DisplayMessage(StringTable.CachedText786(), 3);
      }
      else if (readerType == StringTable.CachedText91())
      {
        Log.WriteErrorLog(StringTable.CachedText787());
        paymentData.InvalidPaymentData = true;
        this.terminal.DisplayMessage(StringTable.CachedText788(), 3);
      }
      else if (readerType == StringTable.CachedText782())
      {
        Log.WriteErrorLog(StringTable.CachedText789());
        paymentData.InvalidPaymentData = true;
        this.terminal.DisplayMessage(StringTable.CachedText790(), 3);
      }
    }

    /// <summary>
    /// Two card sources return the passed-in object with only CardReadType changed, plus the chip
    /// reader status for the first, which also starts an EMV transaction with an empty string and
    /// null. Every other source, including the third checked here, falls through to build a new
    /// object from the tracks and terminal variables.
    /// </summary>
    private PaymentData BuildPaymentData(
      string cardSource,
      string readerType,
      string track1,
      string track2,
      string track3,
      PaymentData paymentData)
    {
      if (cardSource == StringTable.CachedText19())
      {
        Log.WriteInfoLog(StringTable.CachedText792());
        paymentData.CardReadType = StringTable.CachedText38();
        paymentData.ChipCardReaderStatus = StringTable.CachedText128();
        // The prompts depend on the reader type, but the EMV transaction starts in either case.
        if (readerType == StringTable.CachedText46())
          this.terminal.ShowCardReadPrompts();
        this.terminal.InitiateEmvTransaction(string.Empty, null);
        return paymentData;
      }
      if (cardSource == StringTable.CachedText163())
      {
        Log.WriteInfoLog(StringTable.CachedText793());
        paymentData.CardReadType = StringTable.CachedText38();
        if (readerType == StringTable.CachedText46())
          this.terminal.ShowCardReadPromptsAlternate();
        return paymentData;
      }
      if (cardSource == StringTable.CachedText791())
      {
        Log.WriteInfoLog(StringTable.CachedText137());
        if (readerType == StringTable.CachedText46())
          this.terminal.ShowRebootPrompts();
      }
      // Replaces the passed-in object and keeps only its InvalidPaymentData, so a flag set by
      // CheckReaderStatus or the caller survives.
      paymentData = new PaymentData()
      {
        CardSource = cardSource,
        Track1 = track1,
        Track2 = track2,
        Track3 = track3,
        AccountNumber = this.terminal.GetTerminalVariable(StringTable.CachedText765(), false),
        CardName = this.terminal.GetTerminalVariable(StringTable.CachedText767(), false),
        CardExp = this.terminal.GetTerminalVariable(StringTable.CachedText769(), false),
        TerminalSerialNumber = this.terminal.GetTerminalVariable(StringTable.CachedText794(), false),
        ServiceCode = this.terminal.GetTerminalVariable(StringTable.CachedText145(), false),
        InvalidPaymentData = paymentData.InvalidPaymentData,
        CardReadType = StringTable.CachedText129()
      };
      return paymentData;
    }

    /// <summary>
    /// Drains the tags queued for a message: while the SDK reports a nonzero length, it reads the
    /// next tag id and value and stores them under the id formatted as text. Each tag outside the
    /// skip list is also appended to rawData as formatted id, formatted length, then hex value;
    /// skipped tags go into the dictionary only. A tag id already present makes Dictionary.Add
    /// throw.
    /// </summary>
    private Dictionary<string, byte[]> ReadTagParams(MESSAGE_ID messageId, out string rawData)
    {
      rawData = string.Empty;
      Dictionary<string, byte[]> tags = new Dictionary<string, byte[]>();
      int length;
      // The length is read before its tag, and that length is the one written to rawData for it.
      while ((length = this.Sdk().GetTagParamLen(messageId)) > 0)
      {
        byte[] tagValue;
        int tagId = this.Sdk().GetTagParam(messageId, out tagValue);
        tags.Add(tagId.ToString(StringTable.CachedText795()), tagValue);
        string tag = tagId.ToString(StringTable.CachedText795());
        if (tag == StringTable.CachedText796() || tag == StringTable.CachedText760() || tag == StringTable.CachedText797()
          || tag == StringTable.CachedText745() || tag == StringTable.CachedText798() || tag == StringTable.CachedText799() || tag == StringTable.CachedText746()
          || tag == StringTable.CachedText740() || tag == StringTable.CachedText800()
          || tag == StringTable.CachedText759() || tag == StringTable.CachedText801()
          || tag == StringTable.CachedText802() || tag == StringTable.CachedText803()
          || tag == StringTable.CachedText804() || tag == StringTable.CachedText805()
          || tag == StringTable.CachedText763()
          || tag == StringTable.CachedText807()
          || tag == StringTable.CachedText808()
          || tag == StringTable.CachedText809()
          || tag == StringTable.CachedText810()
          || tag == StringTable.CachedText735()
          || tag == StringTable.CachedText739()
          || tag == StringTable.CachedText742()
          || tag == StringTable.CachedText806() || tag == StringTable.CachedText743()
          || tag == StringTable.CachedText741() || tag == StringTable.CachedText752())
          continue;
        rawData = rawData + tagId.ToString(StringTable.CachedText795()) + length.ToString(StringTable.CachedText185()) + CodeHelpers.BytesToHex(tagValue, true);
      }
      return tags;
    }

    /// <summary>
    /// Collects values of one parameter while its length is nonzero, keyed by the enum name. The
    /// callers in this class use only the count, to tell whether anything was queued.
    /// </summary>
    private Dictionary<string, string> ReadAllParams(PARAMETER_ID parameterId)
    {
      Dictionary<string, string> parameters = new Dictionary<string, string>();
      while (this.Sdk().GetParamLen(parameterId) > 0)
        parameters.Add(parameterId.ToString(), this.Sdk().GetParam(parameterId));
      return parameters;
    }
  }
}
