/*
 * Sends one image to the recognition endpoint for the template in configure and returns the raw
 * JSON reply. The access token comes from configure["Token"], so it must be set before Run is
 * called. The image is Base64 from ImageUtils, URL-encoded into a form body, and the reply is read
 * as UTF-8.
 */
using System.Net;
using System.Text;
using System.IO;
using System.Web;
using static BigAssistant.Setting;

namespace BigAssistant
{
    static class iOCR
    {
        public static string Run(string Imagefilename)
        {
            string image = ImageUtils.ImgToBase64String(Imagefilename);

            string url = (System.Environment.GetEnvironmentVariable("AIP_HOST") ?? "https://aip.baidubce.com") + "/rest/2.0/solution/v1/iocr/recognise/finance?access_token=" + configure["Token"];

            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
            wr.Method = "post";
            wr.ContentType = "application/x-www-form-urlencoded";
            wr.KeepAlive = true;
            // Only the image is URL-encoded, because the + and / characters in Base64 would
            // otherwise be misread in a form body.
            string body = "templateSign=" + configure["TemplateSign"] + "&image=" + HttpUtility.UrlEncode(image);

            byte[] buffer = Encoding.UTF8.GetBytes(body);
            wr.ContentLength = buffer.Length;
            Stream stream = wr.GetRequestStream();
            stream.Write(buffer, 0, buffer.Length);
            stream.Close();
            using (HttpWebResponse response = (HttpWebResponse)wr.GetResponse())
            {
                return new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
        }
    }
}
