/*
 * Exercises FlyCometHandler over HTTP through Server: connect, subscribe, post, receive,
 * unsubscribe, disconnect, and requests lacking a command, key or channel. One test instead calls
 * LiveMessageAggregator directly to check that reading pending messages refreshes a key's
 * LastConnected time. Another runs FlyPublisher.exe under mono and looks for its message on
 * channel 1111. Most tests take a fresh channel from NewChannel, so they do not see each other's
 * messages.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace FlyComet.Tests
{
    public class FlyCometHandlerTests
    {
        const string Handler = "FlyCometHandler.ashx";

        [Fact]
        public void ConnectReturnsANewKey()
        {
            var reply = Server.Get(Handler, "command=connect");

            Assert.Equal(0, (int)reply["StatusCode"]);
            // A connect reply carries the new key both as RequestId and as Message.
            Assert.Equal((string)reply["RequestId"], (string)reply["Message"]);
            // A second connect must produce a different key.
            Assert.NotEqual((string)reply["RequestId"], Server.Connect(Handler));
        }

        [Fact]
        public void PostedMessageReachesSubscriberOnceAndStopsAfterUnsubscribe()
        {
            string key = Server.Connect(Handler), channel = Server.NewChannel();
            Server.Get(Handler, "command=subscribe&requestkey=" + key + "&channel=" + channel);
            Server.Post(Server.Message(channel, "first"));

            var messages = Server.Received(Server.Get(Handler, "command=receive&requestkey=" + key));
            Assert.Single(messages);
            Assert.Equal(channel, (string)messages[0]["Channel"]);
            Assert.Equal("first", (string)messages[0]["MessageData"]);

            Server.Get(Handler, "command=unsubscribe&requestkey=" + key + "&channel=" + channel);
            Server.Post(Server.Message(channel, "second"));
            var reply = Server.Get(Handler, "command=receive&requestkey=" + key);
            // After the unsubscribe, "second" is not delivered and "first" is not sent again. The
            // receive answers StatusCode 1 with an empty JSON array.
            Assert.Equal(1, (int)reply["StatusCode"]);
            Assert.Equal("No Data Found", (string)reply["StatusDescription"]);
            Assert.Equal("[]", (string)reply["Message"]);
        }

        [Fact]
        public void ReceiveKeepsTheSubscriptionsFromExpiring()
        {
            string key = Guid.NewGuid().ToString();
            LiveMessageAggregator.SubscribeTopic(Server.NewChannel(), key);
            // The key is backdated to eleven minutes ago, one minute past the limit that the sweep
            // enforces.
            LiveMessageAggregator.LastConnected[key] = DateTime.Now.AddMinutes(-11);

            LiveMessageAggregator.GetPendingMessages(key);

            // The ten-minute sweep drops the subscriptions of a request idle for over ten minutes.
            Assert.True(LiveMessageAggregator.LastConnected[key].AddMinutes(10) > DateTime.Now);
        }

        [Fact]
        public void DisconnectAnswersForTheKey()
        {
            string key = Server.Connect(Handler);

            var reply = Server.Get(Handler, "command=disconnect&requestkey=" + key);

            Assert.Equal(0, (int)reply["StatusCode"]);
            Assert.Equal(key, (string)reply["RequestId"]);
        }

        [Fact]
        public void RequestWithoutCommandIsRefused()
        {
            // A request without a command gets StatusCode -1.
            Assert.Equal(-1, (int)Server.Get(Handler, "requestkey=x")["StatusCode"]);
        }

        /// <summary>
        /// Each row leaves out the requestkey, the channel or both, on either handler. The reply
        /// must still parse as JSON, with RequestId null or absent.
        /// </summary>
        [Theory]
        [InlineData(Handler, "command=subscribe&requestkey=x")]
        [InlineData(Handler, "command=unsubscribe&channel=x")]
        [InlineData(Handler, "command=receive")]
        [InlineData("AsyncPollingHandler.ashx", "command=subscribe&requestkey=x")]
        [InlineData("AsyncPollingHandler.ashx", "command=unsubscribe&channel=x")]
        [InlineData("AsyncPollingHandler.ashx", "command=receive")]
        public void RequestMissingKeyOrChannelStillGetsAReply(string handler, string query)
        {
            var reply = Server.Get(handler, query);

            Assert.Null((string)reply["RequestId"]);
        }

        [Fact]
        public void PublisherDeliversItsMessageToChannel1111()
        {
            string key = Server.Connect(Handler);
            // The channel is fixed at 1111 because the publisher program sends there, not to a
            // fresh channel.
            Server.Get(Handler, "command=subscribe&requestkey=" + key + "&channel=1111");

            // The publisher runs from the test output directory. Its redirected output is read to
            // the end before WaitForExit, and that output must start with OK.
            var publisher = Process.Start(new ProcessStartInfo("mono", "FlyPublisher.exe")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            string output = publisher.StandardOutput.ReadToEnd();
            publisher.WaitForExit();
            Assert.StartsWith("OK", output);

            var messages = Server.Received(Server.Get(Handler, "command=receive&requestkey=" + key));
            // Contains is used rather than Single because the shared channel 1111 may also hold
            // other messages.
            Assert.Contains(messages, m => ((string)m["MessageData"]).StartsWith("Sample Message from publisher"));
        }
    }
}
