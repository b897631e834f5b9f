using System.Collections.Generic;

namespace App.Data
{
    /// <summary>
    /// A caller adds appointments with AddRecords, then gets their text form from ToXml.
    /// </summary>
    internal interface AppointmentWriterBase
    {
        string GetAccountId();

        void SetAccountId(string accountId);

        void AddRecords(IEnumerable<IntegrationMessages.AppointmentDetails> appointments);

        string ToXml();
    }
}
