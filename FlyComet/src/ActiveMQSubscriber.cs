/*
 * Keeps one non-durable ActiveMQ topic subscription and fans each incoming JSON message out to
 * per-request mailboxes. Callers register request ids on channels through SubscribeTopic. Each
 * broker message is parsed into a JMSMessage and appended to Messages for every request id
 * registered on its Channel, and GetPendingMessages drains a mailbox. Every call stamps
 * LastConnected, and a timer evicts ids idle for more than 10 minutes along with their
 * registrations and mailboxes. Where both locks are needed they nest in one order:
 * lockRequestObject first, then lockMessageObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiveMqUtils;
using System.Configuration;
using System.Threading;

using System.Web.Script.Serialization;
using System.Web;
using Newtonsoft.Json;
using log4net;

namespace FlyComet
{
    public static class ActiveMQSubscriber
    {
        /// <summary>
        /// Milliseconds in a minute; the timer below uses 10 * OneMin = 600000 ms as both its first
        /// delay and its period.
        /// </summary>
        private const int OneMin = 60000;
        private static NonDurableTopicSubscriber subscriber = null;

        /// <summary>
        /// Maps a channel name to the request ids that want its messages; an id appears at most
        /// once per list, and a channel whose list empties is removed.
        /// </summary>
        public static Dictionary<string, List<String>> RequestedTopics = new Dictionary<string, List<String>>();
        /// <summary>
        /// Last contact time per request id, refreshed by subscribe, unsubscribe and every poll,
        /// and read by ClearUnusedRequests to find idle ids.
        /// </summary>
        public static Dictionary<string, DateTime> LastConnected = new Dictionary<string, DateTime>();
        /// <summary>
        /// Per-request mailbox of messages waiting to be polled, filled by
        /// subscriber_OnMessageReceived and emptied by GetPendingMessages.
        /// </summary>
        public static Dictionary<string, List<JMSMessage>> Messages = new Dictionary<string, List<JMSMessage>>();

        /// <summary>
        /// Guards RequestedTopics and LastConnected; lockMessageObject guards Messages.
        /// </summary>
        private static object lockRequestObject = new object();
        private static object lockMessageObject = new object();

        private static readonly ILog log = LogManager.GetLogger(typeof(ActiveMQSubscriber).Name);

        /// <summary>
        /// Set only after a subscriber is built without error; while false, SubscribeTopic retries
        /// the connection.
        /// </summary>
        private static Boolean connected = false;

        static Timer timer = null;

        private static String ActiveMQBroker = "tcp://localhost:61616";

        private static String topicName = "liveupdates";

        /// <summary>
        /// Runs once before first use of the class: the JMSBROKERURI and JMSCOMETTOPIC app settings
        /// replace the defaults only when non-empty, then it connects and starts the cleanup timer.
        /// </summary>
        static ActiveMQSubscriber()
        {
            String brokerUri = ConfigurationManager.AppSettings["JMSBROKERURI"];
            String cometTopic = ConfigurationManager.AppSettings["JMSCOMETTOPIC"];
            if (String.IsNullOrEmpty(brokerUri) == false)
                ActiveMQBroker = brokerUri;
            if (String.IsNullOrEmpty(cometTopic) == false)
                topicName = cometTopic;

            ConnectToActiveMq();
            timer = new Timer(new TimerCallback(Timer_Elapsed));

            timer.Change(10 * OneMin, 10 * OneMin);


        }

        private static void Timer_Elapsed(Object state)
        {
            ClearUnusedRequests();
        }

        /// <summary>
        /// A failed attempt is only logged and connected stays false, so the next SubscribeTopic
        /// tries again. Each attempt builds a new subscriber with a random name of the form
        /// Fly&lt;number&gt;Comet.
        /// </summary>
        private static void ConnectToActiveMq()
        {
            try
            {
                string subscriberName = string.Format("Fly{0}Comet", new Random().Next());

                subscriber = new NonDurableTopicSubscriber(topicName, ActiveMQBroker, subscriberName);
                // Removing before adding keeps a single registration of the handler on the
                // subscriber.
                subscriber.OnMessageReceived -= subscriber_OnMessageReceived;
                subscriber.OnMessageReceived += subscriber_OnMessageReceived;
                connected = true;
                log.Info("Subscribed to ActiveMQ Successfully");
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// A repeated call for the same channel and id only refreshes the timestamp. Any exception
        /// is logged and reported as false.
        /// </summary>
        public static bool SubscribeTopic(String channel, String requestid)
        {
            try
            {
                if (!connected)
                    ConnectToActiveMq();

                lock (lockRequestObject)
                {
                    if (!RequestedTopics.ContainsKey(channel) || RequestedTopics[channel] == null)
                    {
                        RequestedTopics[channel] = new List<string>();
                    }

                    if (!RequestedTopics[channel].Contains(requestid))
                        RequestedTopics[channel].Add(requestid);
                    LastConnected[requestid] = DateTime.Now;
                }

                log.Info(string.Format("Subscribed for {0} from {1}", channel, requestid));

                return true;
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Error subscribing request {0}, for channel {1}, error {2}", requestid, channel, ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// The id still counts as active afterwards, so its mailbox stays until it is polled or the
        /// idle sweep removes it.
        /// </summary>
        public static bool UnsubscribeTopic(String channel, String requestid)
        {
            try
            {
                lock (lockRequestObject)
                {
                    if (RequestedTopics.ContainsKey(channel))
                    {
                        if (RequestedTopics[channel] != null && RequestedTopics[channel].Contains(requestid))
                            RequestedTopics[channel].Remove(requestid);

                        if (RequestedTopics[channel].Count <= 0)
                            RequestedTopics.Remove(channel);
                    }
                    LastConnected[requestid] = DateTime.Now;
                }

                log.Info(string.Format("Unsubscribed from {0} for {1}", channel, requestid));

                return true;
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Error removing request {0}, for channel {1}, error {2}", requestid, channel, ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// LastConnected keys are copied first because entries are removed inside the loop. An id
        /// goes once its last contact is more than 10 minutes old. With a 10-minute timer, an id
        /// last seen 9 minutes before a sweep survives it and is removed at the next sweep, 19
        /// minutes after its last contact.
        /// </summary>
        private static void ClearUnusedRequests()
        {
            try
            {
                List<String> requestIds = new List<String>();
                lock (lockRequestObject)
                {
                    requestIds.AddRange(LastConnected.Keys);
                    foreach (var reqid in requestIds)
                    {
                        var dt = LastConnected[reqid];
                        if (dt.AddMinutes(10) < DateTime.Now)
                        {
                            // RemoveRequestId takes lockRequestObject again while this thread
                            // already holds it; Monitor locks are re-entrant, so this does not
                            // block.
                            RemoveRequestId(reqid);
                            LastConnected.Remove(reqid);
                            lock (lockMessageObject)
                            {
                                Messages.Remove(reqid);
                            }
                        }
                    }
                }
                log.Error("Cleared unused requests.");
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Error Clearing unused requests {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Scans every channel for the id, removing it and deleting any channel left empty. Keys
        /// are copied first so channels can be removed while iterating.
        /// </summary>
        private static Boolean RemoveRequestId(string reqid)
        {
            try
            {
                List<String> channels = new List<String>();
                channels.AddRange(RequestedTopics.Keys);
                foreach (var channel in channels)
                {
                    lock (lockRequestObject)
                    {
                        if (RequestedTopics.ContainsKey(channel))
                        {
                            if (RequestedTopics[channel] != null && RequestedTopics[channel].Contains(reqid))
                                RequestedTopics[channel].Remove(reqid);

                            if (RequestedTopics[channel].Count <= 0)
                                RequestedTopics.Remove(channel);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Error removing request {0}, {1}", reqid, ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Copies and removes the mailbox under one lock, so each message is handed out only once.
        /// An unknown id gets an empty list but is still stamped in LastConnected, so a later sweep
        /// drops it.
        /// </summary>
        public static List<JMSMessage> GetPendingMessages(string requestid)
        {
            List<JMSMessage> pendingMessages = new List<JMSMessage>();
            lock (lockRequestObject)
            {
                LastConnected[requestid] = DateTime.Now;
            }
            lock (lockMessageObject)
            {
                if (Messages.ContainsKey(requestid) && Messages[requestid] != null)
                {
                    pendingMessages.AddRange(Messages[requestid]);
                }
                Messages.Remove(requestid);
            }
            return pendingMessages;
        }

        /// <summary>
        /// Expects broker text holding a JSON JMSMessage with a Channel. Empty text, text that
        /// fails to parse and messages without a channel are dropped, as is everything while no
        /// channel has subscribers.
        /// </summary>
        private static void subscriber_OnMessageReceived(string strmsg)
        {
            log.Debug(strmsg);
            if (String.IsNullOrEmpty(strmsg) || RequestedTopics.Count <= 0)
                return;

            try
            {
                string strjson = strmsg.Trim();

                JMSMessage msg = JsonConvert.DeserializeObject<JMSMessage>(strjson);

                if (msg == null || String.IsNullOrEmpty(msg.Channel))
                    return;

                lock (lockRequestObject)
                {
                    if (RequestedTopics.ContainsKey(msg.Channel) == false)
                        return;

                    // Each id on the channel receives the same message object; with ids a and b on
                    // channel x, one message lands in both mailboxes.
                    foreach (var requestid in RequestedTopics[msg.Channel])
                    {
                        lock (lockMessageObject)
                        {
                            if (!Messages.ContainsKey(requestid) || Messages[requestid] == null)
                            {
                                Messages[requestid] = new List<JMSMessage>();
                            }
                            Messages[requestid].Add(msg);
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                log.Info(String.Format("Invalid message received. {0}", ex1.ToString()));
            }
        }
    }
}
