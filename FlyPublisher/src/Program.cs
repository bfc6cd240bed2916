/*
 * Builds a JSON message for channel 1111, form-encodes it under a post command and sends it by
 * HTTP POST to a local handler, then prints the reply's status, server header and body.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Web;
using System.IO;

namespace FlyPublisher
{
    class Program
    {
        static void Main(string[] args)
        {
            string message = "{\"Channel\":\"1111\",\"MessageData\":\"Sample Message from publisher at " + DateTime.Now.ToString("g") + "\"}";
            // Both values are URL-encoded so the quotes, spaces and colon in the JSON survive as
            // form data.
            PushMessageToServer("http://localhost:49999/FlyCometHandler.ashx", String.Format("command={0}&message={1}", HttpUtility.UrlEncode("post"), HttpUtility.UrlEncode(message)));
        }

        private static void PushMessageToServer(string strPage, string strBuffer)
        {
            // Encode the parameters as form data.
            byte[] requestData = Encoding.ASCII.GetBytes(strBuffer);

            // Create the web request.
            var request = (HttpWebRequest)HttpWebRequest.Create(strPage);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength is set before GetRequestStream and equals the bytes written next.
            request.ContentLength = requestData.Length;

            var requestStream = request.GetRequestStream();
            requestStream.Write(requestData, 0, requestData.Length);
            requestStream.Close();

            // GetResponse throws a WebException on an error status, so those status lines are not
            // printed.
            var response = (HttpWebResponse)request.GetResponse();
            Console.WriteLine(response.StatusCode);
            Console.WriteLine(response.Server);
            Stream s = response.GetResponseStream();
            StreamReader reader = new StreamReader(s);
            Console.WriteLine(reader.ReadToEnd());
            response.Close();
        }
    }
}
