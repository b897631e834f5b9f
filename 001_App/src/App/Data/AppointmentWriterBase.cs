using System.Collections.Generic;

namespace App.Data
{
    /// <summary>
    /// A caller adds appointments with AddRange, then gets their text form from Describe.
    /// </summary>
    internal interface AppointmentWriterBase
    {
        string Title { get; set; }

        void AddRange(IEnumerable<IntegrationMessages.AppointmentDetails> appointments);

        string Describe();
    }
}
