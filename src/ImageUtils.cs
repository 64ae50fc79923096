/*
 * Re-encodes any image that Bitmap can load as JPEG in memory and returns those bytes as a Base64
 * string. On any exception it prints the message to the console and returns null instead.
 */
using System;
using System.Drawing;
using System.IO;

namespace BigAssistant
{
    static class ImageUtils
    {
        public static string ImgToBase64String(string Imagefilename)
        {
            try
            {
                Bitmap bmp = new Bitmap(Imagefilename);
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                bmp.Dispose();
                byte[] arr = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(arr, 0, (int)ms.Length);
                ms.Close();
                return Convert.ToBase64String(arr);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }
    }  
}
