/*
 * Checks Ocr.ReadAsync on a generated picture of black text on white, and on a file that is not a
 * picture, which must give empty text rather than throw.
 */
using System.Drawing.Imaging;

namespace ClipGrid.Tests;

public class OcrTests
{
    [Fact]
    public async Task ReadsPrintedText()
    {
        string pic = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        using (var bmp = new Bitmap(700, 200))
        using (Graphics g = Graphics.FromImage(bmp))
        using (var font = new Font("DejaVu Sans", 40, FontStyle.Bold))
        {
            g.Clear(Color.White);
            g.DrawString("Hello ClipGrid 2026", font, Brushes.Black, 20, 60);
            bmp.Save(pic, ImageFormat.Png);
        }
        Assert.Equal("Hello ClipGrid 2026", await Ocr.ReadAsync(pic));
    }

    [Fact]
    public async Task NotAPictureGivesEmptyText()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "not a picture");
        Assert.Equal("", await Ocr.ReadAsync(file));
    }
}
