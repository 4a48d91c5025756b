// Stands in for Infragistics.Documents.Excel's cell formats (alignment, fill, font, number format):
// each format reads and writes the ClosedXML style of the row, column or cell it belongs to.
using System;
using System.Drawing;
using ClosedXML.Excel;

namespace Infragistics.Documents.Excel
{
    /// <summary>
    /// Maps cell formatting onto ClosedXML styles. A WorksheetCellFormat keeps no copy of its own:
    /// it holds a function that fetches the live IXLStyle of its row, column or cell on every read
    /// and write, and WorkbookFont uses that same function for font size. Alignment and fill are
    /// translated case by case. Any ClosedXML alignment other than left, center or right reads as
    /// General, and any fill pattern other than none reads as Solid with its background colour.
    /// </summary>
    public enum HorizontalCellAlignment
    {
        General,
        Left,
        Center,
        Right
    }

    public enum FillPatternStyle
    {
        None,
        Solid
    }

    public class WorkbookColorInfo
    {
        public WorkbookColorInfo(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public class CellFillPattern
    {
        public CellFillPattern(WorkbookColorInfo backgroundColorInfo, WorkbookColorInfo patternColorInfo, FillPatternStyle patternStyle)
        {
            BackgroundColorInfo = backgroundColorInfo;
            PatternColorInfo = patternColorInfo;
            PatternStyle = patternStyle;
        }

        public WorkbookColorInfo BackgroundColorInfo { get; }

        public WorkbookColorInfo PatternColorInfo { get; }

        public FillPatternStyle PatternStyle { get; }
    }

    public class WorksheetCellFormat
    {
        private readonly Func<IXLStyle> _style;

        internal WorksheetCellFormat(Func<IXLStyle> style)
        {
            _style = style;
            Font = new WorkbookFont(style);
        }

        public HorizontalCellAlignment Alignment
        {
            get
            {
                switch (_style().Alignment.Horizontal)
                {
                    case XLAlignmentHorizontalValues.Left: return HorizontalCellAlignment.Left;
                    case XLAlignmentHorizontalValues.Center: return HorizontalCellAlignment.Center;
                    case XLAlignmentHorizontalValues.Right: return HorizontalCellAlignment.Right;
                    default: return HorizontalCellAlignment.General;
                }
            }
            set
            {
                XLAlignmentHorizontalValues horizontal;
                switch (value)
                {
                    case HorizontalCellAlignment.Left: horizontal = XLAlignmentHorizontalValues.Left; break;
                    case HorizontalCellAlignment.Center: horizontal = XLAlignmentHorizontalValues.Center; break;
                    case HorizontalCellAlignment.Right: horizontal = XLAlignmentHorizontalValues.Right; break;
                    default: horizontal = XLAlignmentHorizontalValues.General; break;
                }
                _style().Alignment.Horizontal = horizontal;
            }
        }

        /// <summary>
        /// A solid fill paints the background colour; FillPatternStyle.None clears the fill.
        /// </summary>
        public CellFillPattern Fill
        {
            get
            {
                var fill = _style().Fill;
                if (fill.PatternType == XLFillPatternValues.None)
                {
                    return new CellFillPattern(null, null, FillPatternStyle.None);
                }
                return new CellFillPattern(new WorkbookColorInfo(fill.BackgroundColor.Color), null, FillPatternStyle.Solid);
            }
            set
            {
                var fill = _style().Fill;
                if (value == null || value.PatternStyle == FillPatternStyle.None || value.BackgroundColorInfo == null)
                {
                    fill.PatternType = XLFillPatternValues.None;
                    return;
                }
                fill.PatternType = XLFillPatternValues.Solid;
                fill.BackgroundColor = XLColor.FromColor(value.BackgroundColorInfo.Color);
            }
        }

        public WorkbookFont Font { get; }

        /// <summary>
        /// An Excel number format such as "#,##0.0".
        /// </summary>
        public string FormatString
        {
            get => _style().NumberFormat.Format;
            set => _style().NumberFormat.Format = value;
        }
    }

    public class WorkbookFont
    {
        private readonly Func<IXLStyle> _style;

        internal WorkbookFont(Func<IXLStyle> style)
        {
            _style = style;
        }

        /// <summary>
        /// Font height in twips (1/20 point).
        /// </summary>
        public int Height
        {
            get => (int)Math.Round(_style().Font.FontSize * 20);
            set => _style().Font.FontSize = value / 20.0;
        }
    }
}
