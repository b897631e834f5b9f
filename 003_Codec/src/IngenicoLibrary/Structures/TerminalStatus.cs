/*
 * Carries the terminal's status indicator, current display text and current form name. No
 * constructor sets them, so each property is null until assigned.
 */
namespace IngenicoLibrary.Structures
{
    public class TerminalStatus
    {
        private string statusIndicator;
        private string currentDisplayText;
        private string currentFormName;

        public string StatusIndicator
        {
            get { return statusIndicator; }
            set { statusIndicator = value; }
        }

        public string CurrentDisplayText
        {
            get { return currentDisplayText; }
            set { currentDisplayText = value; }
        }

        public string CurrentFormName
        {
            get { return currentFormName; }
            set { currentFormName = value; }
        }
    }
}
