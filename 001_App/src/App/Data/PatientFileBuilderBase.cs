using System.Collections.Generic;

namespace App.Data
{
    /// <summary>
    /// Same shape as AppointmentWriterBase, for patient details: AppendItems, then Summarize.
    /// </summary>
    internal interface PatientFileBuilderBase
    {
        string Label { get; set; }

        void AppendItems(IEnumerable<IntegrationMessages.PatientDetails> patients);

        string Summarize();
    }
}
