// Stand-in for Infragistics.Documents.TextDocument and its snapshot (Infragistics syntax editor): the text
// that a XamSyntaxEditor shows and edits.
using System;
using Infragistics.Documents.Parsing;

namespace Infragistics.Documents
{
    public class TextDocument
    {
        private string text = string.Empty;
        private bool isReadOnly;

        /// <summary>Raised when the text or the read-only state changes.</summary>
        internal event EventHandler Changed;

        /// <summary>The language the text is written in (T-SQL for the program's queries).</summary>
        public LanguageBase Language { get; set; }

        public bool IsReadOnly
        {
            get { return isReadOnly; }
            set
            {
                isReadOnly = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The text as it is now.</summary>
        public TextSnapshot CurrentSnapshot
        {
            get { return new TextSnapshot(text); }
        }

        /// <summary>Adds text at the end.</summary>
        public void Append(string value)
        {
            SetText(text + (value ?? string.Empty));
        }

        /// <summary>Removes all the text.</summary>
        public void Delete()
        {
            SetText(string.Empty);
        }

        /// <summary>Replaces all the text.</summary>
        public void InitializeText(string value)
        {
            SetText(value ?? string.Empty);
        }

        internal void SetText(string value)
        {
            if (value == text)
            {
                return;
            }
            text = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class TextSnapshot
    {
        private readonly string text;

        internal TextSnapshot(string text)
        {
            this.text = text;
        }

        public string GetText()
        {
            return text;
        }
    }
}
