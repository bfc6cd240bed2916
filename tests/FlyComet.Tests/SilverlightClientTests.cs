using System;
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
        public void ClientReceivesMessagesPostedToItsChannel()
        {
            string channel = Server.NewChannel();
            Application.Current.Host.Source = new Uri(Server.Url + "FlyCometTest.html");
            var received = new ManualResetEvent(false);
            LiveMessage update = null;

            var client = new FlyCometSilverlight(new UserControl());
            client.Connected += connected => client.Subscribe(channel);
            client.LiveUpdateReceived += message => { update = message; received.Set(); };
            client.Connect();

            // Posts before the subscription lands are dropped, so post until one arrives.
            for (int i = 0; i < 15 && !received.WaitOne(0); i++)
            {
                Server.Post(Server.Message(channel, "hello"));
                received.WaitOne(2000);
            }

            Assert.True(received.WaitOne(0));
            Assert.Equal("hello", (string)JArray.Parse(update.Message)[0]["MessageData"]);
        }
    }
}
