/*
 * Exercises FlyCometSilverlight against the hosted server through the
 * Application.Current.Host.Source page address, which each test and Listen overwrite, so the order
 * of those writes matters. One test subscribes on connect and posts to a fresh channel until an
 * update arrives, then checks that no connection reaches a new listener after DisConnect; the
 * other points the address at a closed port and expects Connected to report false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FlyComet.Silverlight;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FlyComet.Tests
{
    public class SilverlightClientTests
    {
        [Fact]
        public void ClientReceivesMessagesPostedToItsChannelAndStopsPollingOnDisconnect()
        {
            string channel = Server.NewChannel();
            Application.Current.Host.Source = new Uri(Server.Url + "FlyCometTest.html");
            var received = new ManualResetEvent(false);
            string update = null;

            var client = new FlyCometSilverlight(new UserControl());
            // The connected flag is ignored here, so a failed connect shows up only as the posting
            // loop running out and the assertion after it failing.
            client.Connected += connected => client.Subscribe(channel);
            client.LiveUpdateReceived += message => { update = message.Message; received.Set(); };
            client.Connect();

            // Posts before the subscription lands are dropped, so post until one arrives.
            for (int i = 0; i < 15 && !received.WaitOne(0); i++)
            {
                Server.Post(Server.Message(channel, "hello"));
                received.WaitOne(2000);
            }

            Assert.True(received.WaitOne(0));
            // The update text is a JSON array of messages; the first element's MessageData must
            // equal what was posted.
            Assert.Equal("hello", (string)JArray.Parse(update)[0]["MessageData"]);

            // Once the last poll is more than 2 seconds old, any poll that starts after the
            // disconnect would reach this listener instead.
            Thread.Sleep(5000);
            client.DisConnect();
            var listener = Listen();
            Thread.Sleep(5000);
            Assert.False(listener.Pending());
            listener.Stop();
        }

        [Fact]
        public void ClientReportsAConnectThatFails()
        {
            // Starting and then stopping a listener leaves the page address on a loopback port
            // where nothing listens, so the connect has to fail.
            Listen().Stop();
            var reported = new ManualResetEvent(false);
            bool? result = null;

            var client = new FlyCometSilverlight(new UserControl());
            client.Connected += connected => { result = connected; reported.Set(); };
            client.Connect();

            Assert.True(reported.WaitOne(10000));
            Assert.False(result);
        }

        /// <summary>
        /// Listens on a free loopback port and makes it the page address.
        /// </summary>
        static TcpListener Listen()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Application.Current.Host.Source = new Uri("http://localhost:" + port + "/FlyCometTest.html");
            return listener;
        }
    }
}
