// Stand-in for the book server: one answer, a status code and a body of a given content type.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BookServer
{
    internal class Reply
    {
        private Reply(int status, byte[] body, string contentType)
        {
            Status = status;
            Body = body;
            ContentType = contentType;
        }

        public int Status { get; }
        public byte[] Body { get; }
        public string ContentType { get; }

        public static Reply Empty(int status) => new Reply(status, new byte[0], null);

        public static Reply Data(byte[] body, string contentType) => new Reply(200, body, contentType);

        public static Reply Text(string text) => Data(Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");

        public static Reply Json(JToken json) =>
            Data(Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json; charset=utf-8");
    }
}
