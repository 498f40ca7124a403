/*
 * Does one blocking HTTP GET with a browser-like User-Agent, an optional Referer and a 10-second
 * wait for the response, and reads the whole body as UTF-8 whatever charset the server declares;
 * network failures and error statuses throw WebException.
 */
using System.IO;
using System.Net;
using System.Text;

namespace WPFMusicDownload
{
    public static class HttpUtil
    {
        /// <summary>
        /// GETs the address and returns the answer as UTF-8 text.
        /// </summary>
        public static string Get(string url, string referer = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
            req.Referer = referer;
            req.Timeout = 10000;
            using (WebResponse response = req.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
