// Stand-in for the AlvaRio website's checker upload route, POST /wp-json/alvario-seller/v1/checker/upload,
// which these machines lack. It listens on 127.0.0.1 and does the route's work for the pairing codes that
// the form has issued: it stores each code's first reviewed envelope and prints its fields.
//   mono FormServer.exe PORT CODE [CODE ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AlvaRio.FormServer
{
    public sealed class UploadRoute
    {
        public const string Path = "/wp-json/alvario-seller/v1/checker/upload";
        private const int BodyLimit = 16 * 1024;
        private const int AttemptLimit = 5;

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> issued;
        private readonly Dictionary<string, int> attempts = new Dictionary<string, int>();
        private readonly Dictionary<string, string> uploadIds = new Dictionary<string, string>();
        public readonly Dictionary<string, Dictionary<string, object>> Stored = new Dictionary<string, Dictionary<string, object>>();

        public UploadRoute(int port, IEnumerable<string> codes)
        {
            issued = new HashSet<string>(codes, StringComparer.Ordinal);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            var route = new UploadRoute(int.Parse(args[0]), args.Skip(1));
            route.Start();
            Console.WriteLine("Form stand-in listening on http://127.0.0.1:" + args[0] + Path + " for codes " + string.Join(", ", args.Skip(1)));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                var body = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                while (body.Length <= BodyLimit && (read = context.Request.InputStream.Read(buffer, 0, buffer.Length)) > 0) body.Write(buffer, 0, read);
                var status = 200;
                object reply;
                lock (Stored) reply = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body.ToArray(), ref status);
                var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static object Message(ref int status, int code, string message)
        {
            status = code;
            return new Dictionary<string, object> { { "message", message } };
        }

        private object Answer(string method, string path, byte[] body, ref int status)
        {
            if (path != Path) return Message(ref status, 404, "No route was found matching the URL and request method.");
            if (method != "POST") return Message(ref status, 405, "Only POST is allowed here.");
            if (body.Length > BodyLimit) return Message(ref status, 413, "The details are too large.");
            Dictionary<string, object> envelope;
            try { envelope = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>; }
            catch (Exception) { envelope = null; }
            if (envelope == null || !(Value(envelope, "code") is string code)) return Message(ref status, 400, "The request was not understood.");
            if (!issued.Contains(code)) return Message(ref status, 404, "This code was not found. It may have expired.");
            attempts[code] = attempts.TryGetValue(code, out var count) ? count + 1 : 1;
            if (attempts[code] > AttemptLimit) return Message(ref status, 429, "Too many attempts.");
            var fields = Value(envelope, "fields") as Dictionary<string, object>;
            if (!(Value(envelope, "upload_id") is string uploadId) || uploadId.Length == 0 || !Equals(Value(envelope, "schema_version"), 1) ||
                !Equals(Value(envelope, "confirmed"), true) || fields == null || fields.Count == 0 || fields.Values.Any(v => !(v is string)))
                return Message(ref status, 400, "The details were incomplete. Check them and send again.");
            if (uploadIds.TryGetValue(code, out var stored))
                return stored == uploadId ? Success() : Message(ref status, 409, "This code already received different details.");
            uploadIds[code] = uploadId;
            Stored[code] = fields;
            Console.WriteLine("Details for code " + code + " (upload " + uploadId + "):");
            foreach (var field in fields) Console.WriteLine("  " + field.Key + ": " + ((string)field.Value).Replace("\n", " / "));
            return Success();
        }

        private static object Value(Dictionary<string, object> map, string key)
        {
            return map.TryGetValue(key, out var value) ? value : null;
        }

        private static object Success()
        {
            return new Dictionary<string, object> { { "success", true } };
        }
    }
}
