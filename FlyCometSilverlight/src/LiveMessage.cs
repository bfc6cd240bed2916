/*
 * Holds one server reply as four settable values, a status code, its description, a request id and
 * the message text, and ToString joins them into one labelled line.
 */
namespace FlyComet
{
    public class LiveMessage
    {
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string RequestId { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return string.Format("Status:{0},Description:{1},Request:{2},Message:{3}", StatusCode, StatusDescription, RequestId, Message);
        }
    }
}
