/*
 * Serves one HTTP request on a worker thread. It reads the command parameter and performs connect,
 * disconnect, subscribe, unsubscribe or receive against ActiveMQSubscriber. It writes a
 * LiveMessage as JSON to the response and then calls CompleteRequest on the shared
 * AsyncRequestState. Receive long-polls, waiting up to about 18 seconds for messages before
 * replying.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using ActiveMqUtils;
using System.Threading;


namespace FlyComet
{
    public class AsyncActiveMQRequest
    {
        AsyncRequestState _asyncRequestState;
        String _command;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AsyncActiveMQRequest).Name);


        /// <summary>
        /// The state carries the HttpContext that is read from and written to, and is completed
        /// once the reply is written.
        /// </summary>
        public AsyncActiveMQRequest(AsyncRequestState ars)
        {
            _asyncRequestState = ars;
        }

        public void ProcessRequest()
        {
            string cmd = _asyncRequestState.Context.Request["command"];

            // The handler starts this only when command is non-empty, so ToLower has a value here.
            _command = cmd.ToLower();

            LiveMessage lm = new LiveMessage();

            String requestId = "";
            String Channel = "";

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            // A command not matched below leaves lm unset, and its default values are still
            // serialized.
            switch (_command)
            {
                case "connect":
                    {
                        // The new GUID becomes the client's request key for later calls; nothing
                        // is registered until a subscribe uses it.
                        lm.RequestId = System.Guid.NewGuid().ToString();
                        lm.StatusCode = 0;
                        lm.StatusDescription = "Id Generated Successfully";
                        lm.Message = lm.RequestId;
                        break;
                    }
                case "disconnect":
                    {
                        // Only builds a reply; registrations for this key stay until unsubscribed
                        // or removed by the idle sweep.
                        requestId = _asyncRequestState.Context.Request["requestkey"];
                        lm.RequestId = requestId;
                        lm.StatusCode = 0;
                        lm.StatusDescription = "Disconnected Successfully";
                        lm.Message = string.Format("Disconnected for {0} successfully", requestId);
                        break;
                    }
                case "subscribe":
                    {
                        requestId = _asyncRequestState.Context.Request["requestkey"];
                        Channel = _asyncRequestState.Context.Request["channel"];
                        log.Debug(string.Format("Subscribe request received for Requestid: {0}, channel:{1}", requestId, Channel));
                        if (String.IsNullOrEmpty(requestId) == false && String.IsNullOrEmpty(Channel) == false)
                        {
                            ActiveMQSubscriber.SubscribeTopic(Channel, requestId);

                            lm.RequestId = requestId;
                            lm.StatusCode = 0;
                            lm.StatusDescription = "Subscribe success";
                            lm.Message = string.Format("{0} Subscribed for {1} successfully", Channel, requestId);
                        }
                        else
                        {
                            // With a missing key or channel the reply keeps lm's defaults.
                            break;
                        }
                        break;
                    }
                case "unsubscribe":
                    {
                        requestId = _asyncRequestState.Context.Request["requestkey"];
                        Channel = _asyncRequestState.Context.Request["channel"];
                        log.Debug(string.Format("UnSubscribe request received for Requestid: {0}, channel:{1}", requestId, Channel));
                        if (String.IsNullOrEmpty(requestId) == false && String.IsNullOrEmpty(Channel) == false)
                        {
                            ActiveMQSubscriber.UnsubscribeTopic(Channel, requestId);

                            lm.RequestId = requestId;
                            lm.StatusCode = 0;
                            lm.StatusDescription = "Unsubscribe success";
                            lm.Message = string.Format("{0} Unsubscribed for {1} successfully", Channel, requestId);
                        }
                        else
                        {
                            break;
                        }
                        break;
                    }
                case "receive":
                    {
                        int i = 0;
                        requestId = _asyncRequestState.Context.Request["requestkey"];
                        log.Debug(string.Format("Receive request received for Requestid: {0}", requestId));

                        if (String.IsNullOrEmpty(requestId))
                        {
                            break;
                        }

                        var messages = ActiveMQSubscriber.GetPendingMessages(requestId);

                        // The event is never set, so every WaitOne times out and acts as a
                        // 3-second pause between polls.
                        ManualResetEvent waitEvent = new ManualResetEvent(false);

                        // i runs 0 through 5, so there are at most six waits; with no messages the
                        // reply goes out after about 18 seconds. Each poll also refreshes
                        // LastConnected for the id.
                        while (messages.Count <= 0 && i <= 5)
                        {
                            waitEvent.WaitOne(3000);
                            messages = ActiveMQSubscriber.GetPendingMessages(requestId);
                            i++;
                        }

                        waitEvent.Close();

                        lm.RequestId = requestId;
                        // 0 when messages arrived, 1 when the wait ended empty.
                        lm.StatusCode = (messages.Count > 0 ? 0 : 1);
                        lm.StatusDescription = (messages.Count <= 0 ? "No Data Found" : "Success");
                        // The list is serialized to a JSON string here and then serialized again
                        // as a field of lm.
                        lm.Message = serializer.Serialize(messages);

                        break;
                    }
            }

            _asyncRequestState.Context.Response.Output.Write(serializer.Serialize(lm));

            _asyncRequestState.CompleteRequest();
        }
    }
}
