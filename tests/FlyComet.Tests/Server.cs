using System;
using System.IO;
using System.Net;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FlyComet.Tests
{
    /// <summary>
    /// Calls a handler of the hosted server and reads its LiveMessage reply.
    /// </summary>
    static class Server
    {
        public const string Url = "http://localhost:49999/";

        static Server()
        {
            // The tests hold long polls side by side, which two connections a host would queue.
            ServicePointManager.DefaultConnectionLimit = 20;
        }

        public static JObject Get(string handler, string query)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + handler + "?" + query);
            request.Timeout = 60000;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return JObject.Parse(reader.ReadToEnd());
        }

        public static string Connect(string handler)
        {
            return (string)Get(handler, "command=connect")["RequestId"];
        }

        public static void Post(string message)
        {
            Get("FlyCometHandler.ashx", "command=post&message=" + HttpUtility.UrlEncode(message));
        }

        public static string Message(string channel, string data)
        {
            return new JObject { { "Channel", channel }, { "MessageData", data } }.ToString();
        }

        /// <summary>
        /// The messages that a successful receive carries in its Message field.
        /// </summary>
        public static JArray Received(JObject reply)
        {
            Assert.Equal(0, (int)reply["StatusCode"]);
            Assert.Equal("Success", (string)reply["StatusDescription"]);
            return JArray.Parse((string)reply["Message"]);
        }

        public static string NewChannel()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
