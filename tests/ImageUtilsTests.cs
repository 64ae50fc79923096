/*
 * Writes an 8×8 PNG and a text file to the temp folder. ImgToBase64String must return Base64 JPEG
 * data for the image, whose first bytes FF D8 FF open every JPEG, and null for the text file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace BigAssistant.Tests
{
    public class ImageUtilsTests
    {
        [Fact]
        public void ImageBecomesJpegBase64AndOtherFileNull()
        {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var bmp = new Bitmap(8, 8))
            {
                bmp.SetPixel(1, 1, Color.Red);
                bmp.Save(png, ImageFormat.Png);
            }
            string text = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(text, "not an image");

            byte[] jpeg = Convert.FromBase64String(ImageUtils.ImgToBase64String(png));

            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, new[] { jpeg[0], jpeg[1], jpeg[2] });
            Assert.Null(ImageUtils.ImgToBase64String(text));
        }
    }
}
