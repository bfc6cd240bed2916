// Stand-in for the ActiveMqUtils library, which no registry serves. It holds only what FlyComet
// calls: a non-durable subscriber to one topic on the broker, spoken to over STOMP
// (brokerUri names the broker's STOMP connector, for example tcp://localhost:61613).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ActiveMqUtils
{
    public delegate void MessageReceivedDelegate(string message);

    public class NonDurableTopicSubscriber
    {
        private readonly TcpClient client;
        private readonly Stream stream;

        public event MessageReceivedDelegate OnMessageReceived;

        /// <summary>
        /// Connects and subscribes to /topic/topicName; returns once the broker has confirmed the
        /// subscription, and throws when it can't be reached or refuses.
        /// </summary>
        public NonDurableTopicSubscriber(string topicName, string brokerUri, string subscriberName)
        {
            Uri uri = new Uri(brokerUri);
            client = new TcpClient(uri.Host, uri.Port);
            stream = client.GetStream();

            Send("CONNECT\naccept-version:1.0,1.1,1.2\nhost:" + uri.Host + "\nclient-id:" + subscriberName + "\n\n");
            ExpectFrame("CONNECTED");
            Send("SUBSCRIBE\nid:" + subscriberName + "\ndestination:/topic/" + topicName + "\nack:auto\nreceipt:subscribed\n\n");
            ExpectFrame("RECEIPT");

            Thread reader = new Thread(ReadMessages);
            reader.IsBackground = true;
            reader.Start();
        }

        private void Send(string frame)
        {
            byte[] data = Encoding.UTF8.GetBytes(frame + "\0");
            stream.Write(data, 0, data.Length);
        }

        private void ExpectFrame(string command)
        {
            string body;
            string received = ReadFrame(out body);
            if (received != command)
                throw new IOException(String.Format("Broker answered {0} instead of {1}: {2}", received, command, body));
        }

        private void ReadMessages()
        {
            try
            {
                while (true)
                {
                    string body;
                    if (ReadFrame(out body) == "MESSAGE" && OnMessageReceived != null)
                        OnMessageReceived(body);
                }
            }
            catch (IOException)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Reads one frame: its command line, headers up to a blank line, then a body that ends
        /// after content-length bytes, or at the NUL byte when that header is absent.
        /// </summary>
        private string ReadFrame(out string body)
        {
            string command;
            do
            {
                command = ReadLine();
            } while (command.Length == 0);

            int length = -1;
            string header;
            while ((header = ReadLine()).Length > 0)
            {
                if (header.StartsWith("content-length:"))
                    length = int.Parse(header.Substring("content-length:".Length));
            }

            MemoryStream bytes = new MemoryStream();
            while (bytes.Length != length)
            {
                int b = ReadByte();
                if (b == 0 && length < 0)
                    break;
                bytes.WriteByte((byte)b);
            }
            if (length >= 0)
                ReadByte();
            body = Encoding.UTF8.GetString(bytes.ToArray());
            return command;
        }

        private string ReadLine()
        {
            MemoryStream bytes = new MemoryStream();
            int b;
            while ((b = ReadByte()) != '\n')
                bytes.WriteByte((byte)b);
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new IOException("Broker closed the connection");
            return b;
        }
    }
}
