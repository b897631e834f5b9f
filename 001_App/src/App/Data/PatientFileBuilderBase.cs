using System.Collections.Generic;

namespace App.Data
{
    /// <summary>
    /// Same shape as AppointmentWriterBase, for patient details: AddRecords, then ToXml.
    /// </summary>
    internal interface PatientFileBuilderBase
    {
        string AccountId { get; set; }

        void AddRecords(IEnumerable<IntegrationMessages.PatientDetails> patients);

        string ToXml();
    }
}
