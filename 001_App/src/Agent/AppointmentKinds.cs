/*
 * Collects the appointment kind labels as string constants. Each kind is spelled once and can be
 * matched by exact text.
 */
namespace Agent
{
   internal static class AppointmentKinds
   {
      public const string UnknownKind = "Unknown";
      public const string ScheduledKind = "Scheduled";
      public const string ConfirmedKind = "Confirmed";
      public const string CancelledKind = "Cancelled";
      public const string ShowedKind = "Showed";
      public const string MissedKind = "Missed";
      public const string AppointmentQueueKind = "AppointmentQueue";
      /// <summary>
      /// The four QuickFill values share that prefix, so a StartsWith test on "QuickFill" matches
      /// all of them; only an exact match tells QuickFillNeither, QuickFillCancelled and
      /// QuickFillFailed apart.
      /// </summary>
      public const string QuickFillKind = "QuickFill";
      public const string QuickFillNeitherKind = "QuickFillNeither";
      public const string QuickFillCancelledKind = "QuickFillCancelled";
      public const string QuickFillFailedKind = "QuickFillFailed";
      public const string BlockKind = "Block";
      public const string FamilyKind = "Family";
   }
}
