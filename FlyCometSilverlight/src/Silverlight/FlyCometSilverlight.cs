/*
 * Keeps a Silverlight client in a long-poll session with a FlyCometHandler.ashx endpoint on the
 * host the app was loaded from. Connect sends a connect command, and its JSON reply is parsed as a
 * LiveMessage in GetResponseCallback, which sets the connected flag and the request key that later
 * commands carry. Once connected, reply callbacks start the next receive poll through
 * RequestUpdates, and a 30-second timer restarts polling when the chain stops. Received messages
 * and connection results reach callers through the LiveUpdateReceived and Connected events.
 */
using System;
using System.Windows.Threading;
using System.Net;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.Windows;
using System.Threading;
using System.IO;

namespace FlyComet.Silverlight
{
    public class FlyCometSilverlight
    {
        /// <summary>
        /// These fields are static, so every instance shares one connection flag, one request key
        /// and one poll time, and each instance's timer reads them.
        /// </summary>
        private static bool isConnected = false;
        private static DateTime LastRequestTime = DateTime.MinValue;
        private static string flycometClientId;
        private static Object lockObject = new Object();

        public delegate void ConnectionDelegate(bool connected);
        /// <summary>
        /// Raised with true only after a connect reply with StatusCode 0, and with false for a
        /// non-zero status or a connect that throws.
        /// </summary>
        public event ConnectionDelegate Connected;

        public delegate void LiveUpdateDelegate(LiveMessage message);
        public event LiveUpdateDelegate LiveUpdateReceived;

        private UserControl control;
        private readonly long ping_interval = 30000;
        private System.Threading.Timer timer = null;
        public FlyCometSilverlight(UserControl p_control)
        {
            control = p_control;
            // The timer fires its first tick at once (due time 0) and then every ping_interval,
            // 30000 ms, on a thread-pool thread.
            if (timer == null)
                    timer = new System.Threading.Timer(Timer_Elapsed, null, 0, ping_interval);
        }

        /// <summary>
        /// Because RequestUpdates sleeps 2 seconds, a qualifying tick holds its timer thread that
        /// long before the request is queued.
        /// </summary>
        private void Timer_Elapsed(object userstate)
        {
            try
            {
                // The ping only starts a poll when none has started in the last 30 seconds, longer
                // than the server holds a poll (about 18 seconds), so a broken poll chain gets
                // restarted and a pending poll gets no twin.
                if (isConnected && (DateTime.Now > (LastRequestTime.AddSeconds(30))))
                {
                    RequestUpdates();
                }
            }
            catch (Exception ex)
            {
            }
        }


        public bool Connect()
        {
            // Returns true at once, before any reply; the request is built on the control's
            // dispatcher, and the outcome arrives later through Connected from
            // GetResponseCallback.
            control.Dispatcher.BeginInvoke(() =>
            {
                // connect
                HttpWebRequest request = WebRequest.CreateHttp(GetFlyCometHandlerUrl("connect", ""));
                request.Method = "GET";
                request.BeginGetResponse(new AsyncCallback(GetResponseCallback), request);
            });

            return true;
        }

        public bool DisConnect()
        {
            // No poll starts after this, neither from a reply nor from the timer.
            isConnected = false;
            // The disconnect URL carries the stored request key; its reply matches neither branch
            // of GetResponseCallback, since command=disconnect does not contain command=connect,
            // so no event reports it.
            control.Dispatcher.BeginInvoke(() =>
            {
                // disconnect
                HttpWebRequest request = WebRequest.CreateHttp(GetFlyCometHandlerUrl("disconnect", ""));
                request.Method = "GET";
                request.BeginGetResponse(new AsyncCallback(GetResponseCallback), request);
            });

            return true;
        }

        /// <summary>
        /// Unlike Connect, this builds the request on the calling thread. The URL carries the key
        /// from a prior connect reply; before that reply the key is null and string.Format leaves
        /// requestkey empty.
        /// </summary>
        public bool Subscribe(string topic)
        {

            // subscribe
            HttpWebRequest request = WebRequest.CreateHttp(GetFlyCometHandlerUrl("subscribe", topic));
            request.Method = "GET";
            request.BeginGetResponse(new AsyncCallback(GetResponseCallback), request);

            return true;
        }
        /// <summary>
        /// Example: a poll started at t=20 s returns at t=38, which passes the 2-second check after
        /// the reply, so this runs again, sleeps to t=40 and records 40; a reply at t=21 fails that
        /// check, and polling waits for a timer tick after t=50.
        /// </summary>
        public void RequestUpdates()
        {
            // Blocks the calling thread for 2 seconds before the poll time is recorded and the
            // request queued, so a poll started from a reply begins at least 2 seconds after it.
            Thread.Sleep(2000);
            lock (lockObject)
            {
                // Written under lockObject, since both Timer_Elapsed and GetResponseCallback call
                // this; the timestamp feeds the 30-second timer check and the 2-second check after
                // each reply.
                LastRequestTime = DateTime.Now;
            }
            control.Dispatcher.BeginInvoke(() =>
            {
                // callback is called when result data messages are received okay or there is problem - connection lost.
                HttpWebRequest request = WebRequest.CreateHttp(GetFlyCometHandlerUrl("receive", ""));
                request.Method = "GET";
                request.BeginGetResponse(new AsyncCallback(GetResponseCallback), request);
            });
        }

        private string GetFlyCometHandlerUrl(string command, string topic)
        {
            // position is where the path begins inside the full source URI, so Remove(position +
            // 1) keeps the scheme, host, port and one slash; for a source path of
            // /ClientBin/App.xap, everything after that first slash is dropped.
            int position = Application.Current.Host.Source.AbsoluteUri.IndexOf(Application.Current.Host.Source.AbsolutePath);

            // A command that matches no case returns this empty string.
            string handlerURL = "";

            // Every command but connect adds the stored request key; subscribe and unsubscribe
            // also add the topic, escaped with Uri.EscapeDataString so characters such as & or =
            // cannot split the query.
            switch (command)
            {
                case "connect":
                    handlerURL = string.Format("{0}FlyCometHandler.ashx?command={1}",
                            Application.Current.Host.Source.AbsoluteUri.Remove(position + 1),
                            command);
                    break;
                case "disconnect":
                    handlerURL = string.Format("{0}FlyCometHandler.ashx?command={1}&requestkey={2}",
                            Application.Current.Host.Source.AbsoluteUri.Remove(position + 1),
                            command,
                            flycometClientId);
                    break;
                case "subscribe":
                    handlerURL = string.Format("{0}FlyCometHandler.ashx?command={1}&requestkey={2}&channel={3}",
                            Application.Current.Host.Source.AbsoluteUri.Remove(position + 1),
                            command,
                            flycometClientId,
                            Uri.EscapeDataString(topic));
                    break;
                case "unsubscribe":
                    handlerURL = string.Format("{0}FlyCometHandler.ashx?command={1}&requestkey={2}&channel={3}",
                            Application.Current.Host.Source.AbsoluteUri.Remove(position + 1),
                            command,
                            flycometClientId,
                            Uri.EscapeDataString(topic));
                    break;
                case "receive":
                    handlerURL = string.Format("{0}FlyCometHandler.ashx?command={1}&requestkey={2}",
                            Application.Current.Host.Source.AbsoluteUri.Remove(position + 1),
                            command,
                            flycometClientId);
                    break;
            }
            return handlerURL;
        }


        /// <summary>
        /// Shared completion for every request; it tells requests apart only by substrings of their
        /// URLs.
        /// </summary>
        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // Each BeginGetResponse call passed its request as the async state, so it is
                // recovered here to end the call and read its URL.
                HttpWebRequest httpRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                WebResponse webResponse = httpRequest.EndGetResponse(asynchronousResult);
                Stream stream = webResponse.GetResponseStream();
                StreamReader readStream = new StreamReader(stream);
                string message = readStream.ReadToEnd();
                stream.Close();
                readStream.Close();
                webResponse.Close();

                // Json.NET maps the reply's fields onto LiveMessage by property name; a body that
                // cannot be parsed throws into the catch below.
                LiveMessage liveMessage = JsonConvert.DeserializeObject<LiveMessage>(message);

                // A receive reply counts only with StatusCode 0; other statuses fall through both
                // branches, and events are raised straight from this callback, not through
                // control.Dispatcher.
                if (liveMessage.StatusCode == 0 && httpRequest.RequestUri.AbsoluteUri.Contains("receive"))
                {
                    //store the received key
                    flycometClientId = liveMessage.RequestId;

                    // The key is refreshed from each successful receive reply, so later commands
                    // use the latest one the server sent.
                    if (LiveUpdateReceived != null)
                        LiveUpdateReceived(liveMessage);
                }
                else if (httpRequest.RequestUri.AbsoluteUri.Contains("command=connect"))
                {
                    // A connect reply is accepted only with StatusCode 0.
                    isConnected = liveMessage.StatusCode == 0;
                    //store the received key
                    flycometClientId = liveMessage.RequestId;

                    // Connected gets the parsed result, so a reply with a non-zero StatusCode
                    // reports false while its RequestId is still stored.
                    if (Connected != null)
                        Connected(isConnected);
                }

            }
            catch (Exception exception)
            {
                // A connect that fails, or whose reply is not a LiveMessage, raises Connected(false).
                if (((HttpWebRequest)asynchronousResult.AsyncState).RequestUri.AbsoluteUri.Contains("command=connect") && Connected != null)
                    Connected(false);
            }

            // Runs after every reply, and also after failures, which only a connect reports above;
            // this keeps the poll chain going, but only once connected and more than 2 seconds after
            // the last poll started.
            if (isConnected && (DateTime.Now > (LastRequestTime.AddSeconds(2))))
                RequestUpdates();
        }
    }
}
