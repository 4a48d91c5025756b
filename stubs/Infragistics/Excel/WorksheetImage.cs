// Stands in for Infragistics.Documents.Excel's WorksheetImage and a worksheet's Shapes: an added
// image becomes a ClosedXML picture placed at the bounds set in twips.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ClosedXML.Excel.Drawings;

namespace Infragistics.Documents.Excel
{
    /// <summary>
    /// Shapes.Add encodes the image as PNG and places a ClosedXML picture at bounds held in twips,
    /// 15 per pixel; SetBoundsInTwips keeps only the rectangle and ignores its worksheet.
    /// </summary>
    public class WorksheetImage
    {
        // At 96 DPI one pixel is 15 twips.
        private const double TwipsPerPixel = 15.0;

        private System.Windows.Rect _boundsInTwips;

        public WorksheetImage(Image image)
        {
            Image = image;
            _boundsInTwips = new System.Windows.Rect(0, 0, image.Width * TwipsPerPixel, image.Height * TwipsPerPixel);
        }

        public Image Image { get; }

        public void SetBoundsInTwips(Worksheet worksheet, System.Windows.Rect bounds)
        {
            _boundsInTwips = bounds;
        }

        internal void AddTo(Worksheet worksheet)
        {
            var stream = new MemoryStream();
            Image.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            worksheet.XLWorksheet.AddPicture(stream, XLPictureFormat.Png)
                .MoveTo(ToPixels(_boundsInTwips.X), ToPixels(_boundsInTwips.Y))
                .WithSize(ToPixels(_boundsInTwips.Width), ToPixels(_boundsInTwips.Height));
        }

        private static int ToPixels(double twips)
        {
            return (int)System.Math.Round(twips / TwipsPerPixel);
        }
    }

    public class WorksheetShapeCollection
    {
        private readonly Worksheet _worksheet;

        internal WorksheetShapeCollection(Worksheet worksheet)
        {
            _worksheet = worksheet;
        }

        public void Add(WorksheetImage shape)
        {
            shape.AddTo(_worksheet);
        }
    }
}
