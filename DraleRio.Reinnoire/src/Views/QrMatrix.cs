/*
 * Encodes text as a QR code (Net.Codecrete.QrCodeGenerator, medium error correction) and returns
 * its modules as [row, column], true for dark, as QrCodeConverter.Render draws them.
 */
using Net.Codecrete.QrCodeGenerator;

namespace DraleRio.Reinnoire.Views;

public static class QrMatrix
{
    public static bool[,] Encode(string text)
    {
        var qr = QrCode.EncodeText(text, QrCode.Ecc.Medium);
        var matrix = new bool[qr.Size, qr.Size];
        for (var r = 0; r < qr.Size; r++)
            for (var c = 0; c < qr.Size; c++)
                matrix[r, c] = qr.GetModule(c, r);
        return matrix;
    }
}
