// Stand-in for Infragistics.Controls.Editors.XamSyntaxEditor (Infragistics): a monospaced text editor over a
// TextDocument, read-only when the document is, with a line number margin.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Infragistics.Documents;

namespace Infragistics.Controls.Editors
{
    public enum SyntaxErrorDisplayMode
    {
        Never,
        EditableDocumentsOnly,
        Always
    }

    public class XamSyntaxEditor : TextBox
    {
        public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register(
            nameof(Document), typeof(TextDocument), typeof(XamSyntaxEditor), new PropertyMetadata(null, OnDocumentChanged));

        public static readonly DependencyProperty IsLineNumberMarginVisibleProperty = DependencyProperty.Register(
            nameof(IsLineNumberMarginVisible), typeof(bool), typeof(XamSyntaxEditor), new PropertyMetadata(true, OnMarginChanged));

        public static readonly DependencyProperty IsOutliningMarginVisibleProperty = DependencyProperty.Register(
            nameof(IsOutliningMarginVisible), typeof(bool), typeof(XamSyntaxEditor), new PropertyMetadata(false));

        public static readonly DependencyProperty IsSelectionMarginVisibleProperty = DependencyProperty.Register(
            nameof(IsSelectionMarginVisible), typeof(bool), typeof(XamSyntaxEditor), new PropertyMetadata(false));

        public static readonly DependencyProperty ErrorDisplayModeProperty = DependencyProperty.Register(
            nameof(ErrorDisplayMode), typeof(SyntaxErrorDisplayMode), typeof(XamSyntaxEditor),
            new PropertyMetadata(SyntaxErrorDisplayMode.EditableDocumentsOnly));

        private const double LineNumberMarginWidth = 40;
        private bool updatingText;
        private LineNumberAdorner lineNumbers;

        static XamSyntaxEditor()
        {
            IsReadOnlyProperty.OverrideMetadata(typeof(XamSyntaxEditor),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, null, CoerceIsReadOnly));
        }

        public XamSyntaxEditor()
        {
            FontFamily = new FontFamily("Consolas, Courier New");
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Document = new TextDocument();
            UpdateMargin();
            Loaded += (s, e) => AttachLineNumbers();
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => lineNumbers?.InvalidateVisual()));
        }

        public TextDocument Document
        {
            get { return (TextDocument)GetValue(DocumentProperty); }
            set { SetValue(DocumentProperty, value); }
        }

        public bool IsLineNumberMarginVisible
        {
            get { return (bool)GetValue(IsLineNumberMarginVisibleProperty); }
            set { SetValue(IsLineNumberMarginVisibleProperty, value); }
        }

        public bool IsOutliningMarginVisible
        {
            get { return (bool)GetValue(IsOutliningMarginVisibleProperty); }
            set { SetValue(IsOutliningMarginVisibleProperty, value); }
        }

        public bool IsSelectionMarginVisible
        {
            get { return (bool)GetValue(IsSelectionMarginVisibleProperty); }
            set { SetValue(IsSelectionMarginVisibleProperty, value); }
        }

        public SyntaxErrorDisplayMode ErrorDisplayMode
        {
            get { return (SyntaxErrorDisplayMode)GetValue(ErrorDisplayModeProperty); }
            set { SetValue(ErrorDisplayModeProperty, value); }
        }

        private static object CoerceIsReadOnly(DependencyObject d, object value)
        {
            var document = ((XamSyntaxEditor)d).Document;
            return (bool)value || (document != null && document.IsReadOnly);
        }

        private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (XamSyntaxEditor)d;
            if (e.OldValue is TextDocument oldDocument)
            {
                oldDocument.Changed -= editor.OnDocumentTextChanged;
            }
            if (e.NewValue is TextDocument newDocument)
            {
                newDocument.Changed += editor.OnDocumentTextChanged;
            }
            editor.OnDocumentTextChanged(editor, EventArgs.Empty);
        }

        private void OnDocumentTextChanged(object sender, EventArgs e)
        {
            CoerceValue(IsReadOnlyProperty);
            var text = Document == null ? string.Empty : Document.CurrentSnapshot.GetText();
            if (Text != text)
            {
                updatingText = true;
                Text = text;
                updatingText = false;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (!updatingText && Document != null)
            {
                Document.SetText(Text);
            }
            lineNumbers?.InvalidateVisual();
        }

        private static void OnMarginChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((XamSyntaxEditor)d).UpdateMargin();
        }

        private void UpdateMargin()
        {
            Padding = new Thickness(IsLineNumberMarginVisible ? LineNumberMarginWidth : 0, 0, 0, 0);
            lineNumbers?.InvalidateVisual();
        }

        private void AttachLineNumbers()
        {
            if (lineNumbers != null)
            {
                return;
            }
            var layer = AdornerLayer.GetAdornerLayer(this);
            if (layer != null)
            {
                lineNumbers = new LineNumberAdorner(this);
                layer.Add(lineNumbers);
            }
        }

        /// <summary>Draws the number of each visible line in the left margin.</summary>
        private sealed class LineNumberAdorner : Adorner
        {
            private readonly XamSyntaxEditor editor;

            internal LineNumberAdorner(XamSyntaxEditor editor) : base(editor)
            {
                this.editor = editor;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                if (!editor.IsLineNumberMarginVisible || !editor.IsVisible)
                {
                    return;
                }
                drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, LineNumberMarginWidth, editor.ActualHeight)));
                var typeface = new Typeface(editor.FontFamily, editor.FontStyle, editor.FontWeight, editor.FontStretch);
                double pixelsPerDip = VisualTreeHelper.GetDpi(editor).PixelsPerDip;
                int first = editor.GetFirstVisibleLineIndex();
                int last = editor.GetLastVisibleLineIndex();
                for (int line = Math.Max(first, 0); line <= last && line >= 0; line++)
                {
                    int charIndex = editor.GetCharacterIndexFromLineIndex(line);
                    if (charIndex < 0)
                    {
                        continue;
                    }
                    var rect = editor.GetRectFromCharacterIndex(charIndex);
                    if (rect.IsEmpty)
                    {
                        continue;
                    }
                    var number = new FormattedText((line + 1).ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, typeface, editor.FontSize, Brushes.Gray, pixelsPerDip);
                    drawingContext.DrawText(number, new Point(LineNumberMarginWidth - 6 - number.Width, rect.Top));
                }
                drawingContext.Pop();
            }
        }
    }
}
