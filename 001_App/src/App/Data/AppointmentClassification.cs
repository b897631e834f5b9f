// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedType.Global

namespace App.Data
{
    /// <summary>
    /// Each member after None is its own power of two, from 1 to 128, so each state takes one bit.
    /// </summary>
    internal enum AppointmentClassification
    {
        None = 0,
        Posted = 1,
        Adjusted = 2,
        Voided = 4,
        Pending = 8,
        Reversed = 16,
        Disputed = 32,
        Locked = 64,
        Archived = 128
    }
}
