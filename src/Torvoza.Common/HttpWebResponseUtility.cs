/*
 * Blocking HTTP POST used by the back-office and gateway clients. The body (null is taken as
 * empty) is encoded with the given encoding, the timeout is converted from seconds to
 * milliseconds, optional headers are set, and the answer is read as text in that same encoding.
 * Error statuses and timeouts come out of GetResponse as WebException, which callers catch or
 * unwrap.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Torvoza.Common
{
    public static class HttpWebResponseUtility
    {
        /// <summary>
        /// POST 请求，返回应答文本
        /// </summary>
        public static string PostResponse(string url, string body, Encoding encoding, string contentType, int timeoutSeconds,
            IDictionary<string, string> headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Timeout = timeoutSeconds * 1000;
            if (headers != null)
            {
                foreach (var header in headers) request.Headers[header.Key] = header.Value;
            }
            var bytes = encoding.GetBytes(body ?? "");
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
