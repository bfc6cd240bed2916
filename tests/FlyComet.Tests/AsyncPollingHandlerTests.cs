/*
 * Checks that a topic message published to the broker reaches, through AsyncPollingHandler, only a
 * request subscribed to that message's Channel. Publish writes raw STOMP frames to the broker, and
 * the Server helpers issue the HTTP connect, subscribe and receive calls.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace FlyComet.Tests
{
    /// <summary>
    /// Needs the broker that host/broker.sh starts, with STOMP on localhost:61613.
    /// </summary>
    public class AsyncPollingHandlerTests
    {
        const string Handler = "AsyncPollingHandler.ashx";

        [Fact]
        public void TopicMessageReachesOnlyTheSubscribersOfItsChannel()
        {
            string key = Server.Connect(Handler), channel = Server.NewChannel();
            Server.Get(Handler, "command=subscribe&requestkey=" + key + "&channel=" + channel);

            // The fresh channel no one subscribed to is published first, so a leak past the
            // channel filter would make the receive return two messages and fail Assert.Single.
            Publish(Server.Message(Server.NewChannel(), "other"));
            Publish(Server.Message(channel, "mine"));

            var messages = Server.Received(Server.Get(Handler, "command=receive&requestkey=" + key));
            Assert.Single(messages);
            Assert.Equal("mine", (string)messages[0]["MessageData"]);
        }

        /// <summary>
        /// Sends the message to the topic liveupdates over STOMP and waits for the broker's receipt.
        /// </summary>
        static void Publish(string message)
        {
            using (var client = new TcpClient("localhost", 61613))
            {
                var stream = client.GetStream();
                // The CONNECT and SEND frames go out in one write, and each is ended by a NUL
                // byte.
                var frames = Encoding.UTF8.GetBytes("CONNECT\naccept-version:1.2\nhost:localhost\n\n\0" +
                    "SEND\ndestination:/topic/liveupdates\nreceipt:sent\n\n" + message + "\0");
                stream.Write(frames, 0, frames.Length);

                var reader = new StreamReader(stream);
                string line;
                // Lines are skipped, including the CONNECTED reply, until the receipt line or the
                // end of the stream. Returning only then puts the message in the broker before the
                // test's receive call.
                while ((line = reader.ReadLine()) != null && !line.Contains("RECEIPT"))
                {
                }
            }
        }
    }
}
