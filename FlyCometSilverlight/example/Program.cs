using System;
using System.Windows;
using System.Windows.Controls;
using FlyComet.Silverlight;

namespace FlyCometExample
{
    /// <summary>
    /// Plays the Silverlight host for FlyCometSilverlight: subscribes to the channel given on the
    /// command line, prints each update, and disconnects on Enter.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string channel = args[0];
            Application.Current.Host.Source = new Uri("http://localhost:49999/FlyCometExample.html");

            var flyComet = new FlyCometSilverlight(new UserControl());
            flyComet.Connected += connected =>
            {
                if (connected)
                    flyComet.Subscribe(channel);
                else
                    Console.WriteLine("Could not connect to the server.");
            };
            flyComet.LiveUpdateReceived += message => Console.WriteLine(message);
            flyComet.Connect();

            Console.ReadLine();
            flyComet.DisConnect();
        }
    }
}
