using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace FlyComet
{
    public static class LiveMessageAggregator
    {
        const int OneMin = 60000;
        public static Dictionary<string, List<string>> RequestedTopics = new Dictionary<string, List<string>>();
        public static Dictionary<string, DateTime> LastConnected = new Dictionary<string, DateTime>();
        public static Dictionary<string, List<JMSMessage>> Messages = new Dictionary<string, List<JMSMessage>>();
        static object lockRequestObject = new object();
        static object lockMessageObject = new object();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LiveMessageAggregator).Name);
        private static Timer timer = null;

        static LiveMessageAggregator()
        {
            timer = new System.Threading.Timer(Timer_Elapsed);
            // The first sweep runs ten minutes after the type is first used, and later sweeps run
            // every ten minutes after that.
            timer.Change(OneMin * 10, OneMin * 10);
        }

        static void Timer_Elapsed(object state)
        {
            ClearUnusedRequests();
        }

        /// <summary>
        /// Registers a request topic channel to a listen incomteing mq message
        /// </summary>
        /// 
        /// <param name="channel">
        /// Channel to register listner topic in current request.
        /// </param>
        /// 
        /// <param name="requestid">
        /// Request id for the current request.
        /// </param>
        /// 
        /// <returns>Returns true on success subscription else returns false.</returns>
        public static bool SubscribeTopic(string channel, string requestid)
        {
            try
            {
                lock (lockRequestObject)
                {
                    // A channel's list is created on its first subscriber. A request already
                    // subscribed is not added again, so it receives each message once.
                    if (!RequestedTopics.ContainsKey(channel) || RequestedTopics[channel] == null)
                    {
                        RequestedTopics[channel] = new List<string>();
                    }

                    if (!RequestedTopics[channel].Contains(requestid))
                        RequestedTopics[channel].Add(requestid);

                    // Every subscribe refreshes this request's idle timer, which ClearUnusedRequests
                    // checks.
                    LastConnected[requestid] = DateTime.Now;
                }

                log.Info(String.Format("Subscribed for {0} from {1}", channel, requestid));
                return true;
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Error subscribing request {0}, for channel {1}, error {2}", requestid, channel, ex.ToString()));
            }

            return false;
        }

        /// <summary>
        /// Unregisters a request from a topic channel
        /// </summary>
        /// 
        /// <param name="channel">
        /// Channel to unregister listner topic in current request.
        /// </param>
        /// 
        /// <param name="requestid">
        /// Request id for the current request.
        /// </param>

        public static bool UnsubscribeTopic(string channel, string requestid)
        {
            try
            {
                lock (lockRequestObject)
                {
                    if (RequestedTopics.ContainsKey(channel))
                    {
                        if (RequestedTopics[channel] != null && RequestedTopics[channel].Contains(requestid))
                            RequestedTopics[channel].Remove(requestid);

                        // An empty channel is removed, so every channel key still present has at
                        // least one listener.
                        if (RequestedTopics[channel].Count <= 0)
                            RequestedTopics.Remove(channel);
                    }

                    // Unsubscribing still counts as activity and pushes back this request's expiry.
                    LastConnected[requestid] = DateTime.Now;
                }

                log.Info(String.Format("Unsubscribed from {0} for {1}", channel, requestid));
                return true;
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Error removing request {0}, for channel {1}, error {2}", requestid, channel, ex.ToString()));
            }

            return false;
        }

        /// <summary>
        /// Clears request not used in last 10 mins. This is to ensure the aggregartor is cleared out in case of any 
        /// exceptions or unhandlede exceptions.
        /// </summary>
        private static void ClearUnusedRequests()
        {
            try
            {
                var allrequestedkeys = new List<String>();
                // The sweep holds the request lock, so subscribes and receives wait for it.
                lock (lockRequestObject)
                {
                    // Snapshots the keys first, because removing entries from a Dictionary while
                    // enumerating it would throw.
                    allrequestedkeys.AddRange(LastConnected.Keys);
                    foreach (var reqid in allrequestedkeys)
                    {
                        var val = LastConnected[reqid];
                        // A request expires once its last subscribe, unsubscribe or receive is more
                        // than ten minutes old. For example, a request last seen at 12:00 is dropped
                        // by the first sweep after 12:10. With the ten-minute timer period, an idle
                        // request can therefore stay for close to twenty minutes.
                        if (val.AddMinutes(10) < DateTime.Now)
                        {
                            //requestid is not used in last 10 mins. Clearing.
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
        /// Removes the Requestid's subscribedchannels
        /// </summary>
        /// 
        /// <param name="reqid">
        /// Request id to remove from channels
        /// </param>
        private static bool RemoveRequestId(string reqid)
        {
            try
            {
                var allrequestedkeys = new List<String>();
                // The sweep that calls this holds the request lock, so the key snapshot is safe.
                allrequestedkeys.AddRange(RequestedTopics.Keys);

                foreach (var topic in allrequestedkeys)
                {
                    lock (lockRequestObject)
                    {
                        if (RequestedTopics.ContainsKey(topic))
                        {
                            if (RequestedTopics[topic] != null && RequestedTopics[topic].Contains(reqid))
                                RequestedTopics[topic].Remove(reqid);

                            // A channel with no listeners left is removed, so PushMessage drops
                            // its messages at the ContainsKey check.
                            if (RequestedTopics[topic].Count <= 0)
                                RequestedTopics.Remove(topic);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Error removing request {0}, {1}", reqid, ex.ToString()));
            }

            return false;
        }

        /// <summary>
        /// Gets the pending messages of a request.
        /// </summary>
        /// 
        /// <param name="requestid">
        /// Request id to get the messages of
        /// </param>
        /// 
        /// <returns>List of JMSMessage</returns>
        public static List<JMSMessage> GetPendingMessages(string requestid)
        {
            var pendingMessages = new List<JMSMessage>();
            // Each receive counts as activity and pushes back this request's expiry.
            lock (lockRequestObject)
            {
                LastConnected[requestid] = DateTime.Now;
            }
            lock (lockMessageObject)
            {
                if (Messages.ContainsKey(requestid) && Messages[requestid] != null)
                {
                    // Copies into a new list before the entry is removed, so the caller owns the
                    // result and later pushes never reach it.
                    pendingMessages.AddRange(Messages[requestid]);
                }
                // Fetching also clears the request's queue. Each message is handed out at most
                // once, and a request with no queue gets an empty list, never null.
                Messages.Remove(requestid);
            }
            return pendingMessages;
        }

        public static void PushMessage(string strmsg)
        {
            log.Debug(strmsg);
            // Reads RequestedTopics.Count without the request lock. When nothing is subscribed,
            // the message is dropped here before it is parsed.
            if (string.IsNullOrEmpty(strmsg) || RequestedTopics.Count <= 0)
                return; // no messages or no subscribers

            try
            {
                string jsonstr = strmsg.Trim();
                var jmsmessage = JsonConvert.DeserializeObject<JMSMessage>(jsonstr);
                // Unparseable JSON throws into the catch below. A null result or an empty Channel
                // is ignored without logging.
                if (jmsmessage == null || string.IsNullOrEmpty(jmsmessage.Channel))
                    return;

                // Walks the channel's request list under the request lock, so subscribes and
                // unsubscribes wait until every subscriber has the message.
                lock (lockRequestObject)
                {
                    //we dont have such channel
                    if (!RequestedTopics.ContainsKey(jmsmessage.Channel))
                        return;

                    foreach (var reqid in RequestedTopics[jmsmessage.Channel])
                    {
                        lock (lockMessageObject)
                        {
                            // The queue for a request is created lazily on its first message. Every
                            // subscriber of the channel gets the same JMSMessage instance.
                            if (!Messages.ContainsKey(reqid) || Messages[reqid] == null)
                            {
                                Messages[reqid] = new List<JMSMessage>();
                            }
                            Messages[reqid].Add(jmsmessage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Info(String.Format("Invalid message received. {0}", ex.ToString()));
            }
        }
    }
}
