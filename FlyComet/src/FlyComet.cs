/*
 * Defines two plain data holders that share no state and need no call order. Each property reads
 * and writes its own backing field with no checks, so any value, null included, is stored and
 * returned exactly as given.
 */
namespace FlyComet
{
    /// <summary>
    /// Pairs a Channel string with a MessageData string. Both stay null until assigned.
    /// </summary>
    public class JMSMessage
    {
        private string _Channel;
        private string _MessageData;

        public string Channel
        {
            get
            {
                return _Channel;
            }
            set
            {
                _Channel = value;
            }
        }

        public string MessageData
        {
            get
            {
                return _MessageData;
            }
            set
            {
                _MessageData = value;
            }
        }
    }

    /// <summary>
    /// Holds an integer status code, its description, a request id and a message text. When unset,
    /// StatusCode is 0 and the strings are null.
    /// </summary>
    public class LiveMessage
    {
        private int _StatusCode;
        private string _StatusDescription;
        private string _RequestId;
        private string _Message;

        public int StatusCode
        {
            get
            {
                return _StatusCode;
            }
            set
            {
                _StatusCode = value;
            }
        }

        public string StatusDescription
        {
            get
            {
                return _StatusDescription;
            }
            set
            {
                _StatusDescription = value;
            }
        }

        public string RequestId
        {
            get
            {
                return _RequestId;
            }
            set
            {
                _RequestId = value;
            }
        }

        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
            }
        }
    }
}
