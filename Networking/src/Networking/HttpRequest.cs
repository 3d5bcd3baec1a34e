/*
 * An HTTP request read from the bytes a TcpSocket received: its request line gives the request
 * type, and a message that does not start with "METHOD target HTTP/x" is marked malformed. The
 * socket it came in on is kept so that the reply can go back on it.
 */
using System.Text;

namespace Networking
{
    public class HttpRequest
    {
        public HttpRequest(byte[] message, TcpSocket socket)
        {
            Socket = socket;
            var text = message == null ? string.Empty : Encoding.UTF8.GetString(message);
            var end = text.IndexOf("\r\n");
            var requestLine = (end < 0 ? text : text.Substring(0, end)).Split(' ');
            IsMalformed = requestLine.Length != 3 || requestLine[0].Length == 0 || !requestLine[2].StartsWith("HTTP/");
            if (!IsMalformed)
                RequestType = requestLine[0];
        }

        /// <summary>
        /// The method, such as GET or POST; null when the request is malformed.
        /// </summary>
        public string RequestType { get; private set; }

        public bool IsMalformed { get; private set; }

        public TcpSocket Socket { get; private set; }

        public byte[] LocalIP { get; set; }

        public byte[] RemoteIP { get; set; }

        public byte[] SubnetMask { get; set; }
    }
}
