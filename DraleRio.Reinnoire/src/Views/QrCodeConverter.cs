/*
 * Converts a RenewalLink into a frozen QR image for binding; any other value, null included, gives
 * null. The link's Url goes through QrMatrix.Encode, and Render turns the module matrix into one
 * geometry of unit squares drawn over a white square. ConvertBack always throws, so the binding
 * works one way only.
 */
using System.Windows.Data;
using System.Windows.Media;
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Views;

/// <summary>
/// Turns a link — or nothing — into the QR it stands for.
/// <para>
/// The matrix is drawn as a <see cref="DrawingImage"/> rather than a grid of rectangles:
/// a cell-per-rect layout would mean one element per module. One geometry, one unit per
/// module, is all a QR needs.
/// </para>
/// </summary>
public sealed class QrCodeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not RenewalLink link)
            return null;

        return Render(QrMatrix.Encode(link.Url));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();

    private static DrawingImage Render(bool[,] matrix)
    {
        // The row count is used as the side for both loops and for the white background. A
        // 21-module matrix gives a 21×21 drawing, which the image control then scales.
        var n = matrix.GetLength(0);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Columns become x and rows become y, so module (row 3, column 5) fills the square
            // from (5,3) to (6,4).
            for (var r = 0; r < n; r++)
                for (var c = 0; c < n; c++)
                    if (matrix[r, c])
                    {
                        // One closed square per dark module. Adjacent squares share edges and
                        // fill as one shape.
                        ctx.BeginFigure(new System.Windows.Point(c, r), true, true);
                        ctx.PolyLineTo(
                        [
                            new System.Windows.Point(c + 1, r),
                            new System.Windows.Point(c + 1, r + 1),
                            new System.Windows.Point(c, r + 1),
                        ], false, false);
                    }
        }
        // Freezing makes the geometry and the image read-only, which WPF needs before other
        // threads can use them, and it drops change tracking.
        geometry.Freeze();

        // White behind, dark on top: a QR is only scannable on light ground, and the card it
        // sits on may not be.
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new System.Windows.Rect(0, 0, n, n))));
        drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, geometry));

        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
