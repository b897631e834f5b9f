/*
 * Bundles the text, result kind and form name that make up one display request.
 */
using IngenicoLibrary.Structures;

namespace Codec
{
    internal class DisplayRequest
    {
        private string text;
        private ResultKind kind;
        private string formName;

        /// <summary>
        /// Stores the arguments as given through the setters, with no null checks, and every
        /// property can still be changed later.
        /// </summary>
        internal DisplayRequest(string text, ResultKind kind, string formName)
        {
            Text = text;
            Kind = kind;
            FormName = formName;
        }

        internal string Text
        {
            get { return text; }
            set { text = value; }
        }

        internal ResultKind Kind
        {
            get { return kind; }
            set { kind = value; }
        }

        internal string FormName
        {
            get { return formName; }
            set { formName = value; }
        }
    }
}
