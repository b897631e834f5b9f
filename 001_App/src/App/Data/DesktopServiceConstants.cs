/*
 * Declares integer-backed enums for arrival and confirmation status, result levels, filter modes
 * and appointment order. ArrivalStatus pairs each state with a Locked value one higher, so the low
 * bit marks locked and clearing it gives the base state; for example, PostedLocked 3 becomes
 * Posted 2.
 */
namespace App.Data
{
    internal enum ArrivalStatus
    {
        Pending = 0,
        PendingLocked = 1,
        Posted = 2,
        PostedLocked = 3,
        Voided = 4,
        VoidedLocked = 5
    }

    internal enum ConfirmationStatus
    {
        Unset = 0,
        Daily = 1,
        DailyAlt = 2,
        Weekly = 3,
        WeeklyAlt = 4,
        Monthly = 5,
        MonthlyAlt = 6,
        Yearly = 7
    }

    /// <summary>
    /// The members are out of numeric order and one is negative, so code must rely on their values,
    /// not their position.
    /// </summary>
    internal enum ResultLevel
    {
        Level150 = 150,
        Level101 = 101,
        None = 0,
        Level100 = 100,
        NegativeLevel106 = -106
    }

    internal enum FilterMode
    {
        Default = 0,
        Alternate = 1,
        Custom = 2,
        CustomAlt = 3,
        Extended = 4
    }

    internal enum AppointmentFlag
    {
        Default = 0,
        Ascending = 1,
        Descending = 2
    }
}
