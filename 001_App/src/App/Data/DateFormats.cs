/*
 * Both formats put the month first, and hh with tt gives 12-hour time.
 */
using System.ServiceProcess;

namespace App.Data
{
    internal static class DateFormats
    {
        public const string DateFormat = "MM/dd/yyyy";
        public const string DateTimeFormat = "MM/dd/yyyy hh:mm:sstt";
    }
}
