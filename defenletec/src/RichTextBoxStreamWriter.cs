/*
 * A StringWriter that sends its text to a RichTextBox instead of keeping it in its buffer. Every
 * Write and WriteLine overload funnels into appendText, which posts the work to the
 * synchronization context captured at construction, so the control is only touched on that thread.
 * Each append is colored, with either the default color or one passed by the caller. Once the box
 * holds more than MaxLines lines, the oldest lines are replaced by a gray marker. AutoScroll
 * decides whether the view follows new text or the caret returns to where it was.
 */
using System.Globalization;
using System.Windows.Forms;

namespace de.fenletec
{
    /// <summary>
    /// Schreibt Trace-Nachrichten in eine RichTextBox
    /// </summary>
    public class RichTextBoxStreamWriter : StringWriter
    {
        private RichTextBox richTextBox = null;
        private Color defaultColor = System.Drawing.Color.Black;
        /// <summary>
        /// Captured from the constructing thread, so the writer must be created on the UI thread
        /// for posted appends to run where the control may be touched.
        /// </summary>
        private System.Threading.SynchronizationContext sync = null;

        /// <summary>
        /// Maximal Anzahl von Zeilen im RichTextBox
        /// </summary>
        public int MaxLines { get; set; }

        /// <summary>
        /// Flag für Auto Scroll
        /// </summary>
        public bool AutoScroll { get; set; }

        public RichTextBoxStreamWriter(RichTextBox richtTextBox, Color color) : base(CultureInfo.InvariantCulture)
        {
            this.richTextBox = richtTextBox;
            this.defaultColor = color;
            sync = System.Threading.SynchronizationContext.Current;
            this.AutoScroll = true;
            this.MaxLines = 500;
        }


#pragma warning disable CS8625
        private void appendText(Color color, bool newLine, string format, params object[] args)
        {
            // Post queues the work and returns at once, so a write can return before its text is
            // shown.
            sync.Post(delegate {
                // By the time the queued delegate runs, the control may already be gone.
                if (richTextBox.Disposing || richTextBox.IsDisposed) {
                    return;
                }
                // Without arguments the text is taken as-is, so braces in a plain Write are not
                // parsed as format placeholders.
                var text = args.Length > 0 ? string.Format(this.FormatProvider, format, args) : format;
                if (newLine) {
                    text += Environment.NewLine;
                }
                // Remembered so the user's caret can be restored when AutoScroll is off.
                var selectionStart = richTextBox.SelectionStart;
                richTextBox.SelectionStart = richTextBox.TextLength;
                richTextBox.SelectionLength = 0;
                richTextBox.SelectionColor = color;
                richTextBox.AppendText(text);
                int lineCount = richTextBox.Lines.Length;
                if (lineCount > this.MaxLines) {
                    richTextBox.SelectionStart = 0;
                    richTextBox.SelectionLength = richTextBox.GetFirstCharIndexFromLine(lineCount - this.MaxLines * 2 / 3);
                    // A caret inside the removed part has no place left, so it goes to the start.
                    if (selectionStart < richTextBox.SelectionLength) {
                        selectionStart = 0;
                    }
                    richTextBox.SelectionColor = Color.DarkGray;
                    // Length before the replacement, used below to work out how many characters
                    // were removed.
                    var textLength = richTextBox.TextLength;
                    richTextBox.SelectedText = "..." + Environment.NewLine;
                    // A caret after the cut moves up by what the cut took away.
                    if (selectionStart > 0) {
                        selectionStart -= textLength - richTextBox.TextLength;
                    }
                    // Caret goes back to the end so the scroll below shows the newest text.
                    richTextBox.SelectionStart = richTextBox.TextLength;
                    richTextBox.SelectionLength = 0;
                }
                if (AutoScroll) {
                    richTextBox.ScrollToCaret();
                }
                else {
                    // Puts the caret back where the user had it, so the view stays put.
                    richTextBox.SelectionStart = selectionStart;
                }
            }, null);
        }
#pragma warning restore CS8625

        public override void Write(string? format)
        {
            appendText(this.defaultColor, false, format);
        }

        public override void WriteLine(string? format)
        {
            appendText(this.defaultColor, true, format);
        }

        public override void Write(string format, params object?[]? args)
        {
            appendText(this.defaultColor, false, format, args);
        }

        public override void WriteLine(string format, params object?[]? args)
        {
            appendText(this.defaultColor, true, format, args);
        }

        public void Write(Color color, string format, params object?[]? args)
        {
            appendText(color, false, format, args);
        }

        public void WriteLine(Color color, string format, params object?[]? args)
        {
            appendText(color, true, format, args);
        }

    }
}
