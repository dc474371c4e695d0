/*
 * Posts a prepared upload envelope as JSON over HTTPS and turns every outcome into either a normal
 * return or a UserProblem carrying a user-facing message. Send builds and sends the request, reads
 * the reply body through ReadLimited, and then either confirms a true success flag with
 * ParseSuccess or maps the error status to a message. SafeServerMessage extracts a server-supplied
 * message only when no status-specific text applies. Both parsers share ResponseLimitBytes, so no
 * response larger than that is read or deserialized.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace AlvaRio.SellerChecker
{
    internal static class UploadClient
    {
        internal const string Endpoint = "https://alvario.example/wp-json/alvario-seller/v1/checker/upload";
        internal const int RequestTimeoutMs = 15000;
        internal const int TotalTimeoutMs = 30000;
        internal const int ResponseLimitBytes = 16 * 1024;

        internal static void Send(UploadEnvelope envelope, CancellationToken token)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The ALVARIO_CHECKER_ENDPOINT environment variable, when set, replaces the built-in
            // endpoint.
            var request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("ALVARIO_CHECKER_ENDPOINT") ?? Endpoint);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.UserAgent = "AlvaRio-Seller-Checker/1.1.0";
            // With redirects off, a 3xx reply comes back as a response rather than being followed,
            // so the status check below rejects it.
            request.AllowAutoRedirect = false;
            request.UseDefaultCredentials = false;
            request.PreAuthenticate = false;
            request.Timeout = RequestTimeoutMs;
            request.ReadWriteTimeout = RequestTimeoutMs;
            request.KeepAlive = false;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // The declared length must equal the bytes written below, or the request stream write
            // fails.
            request.ContentLength = envelope.Bytes.Length;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            // If the token is cancelled, the request is aborted, which surfaces as a WebException
            // without a response and so gets the generic delivery message.
            using (token.Register(request.Abort))
            {
                try
                {
                    // If the token was already cancelled, Register has already aborted the
                    // request, and this throws OperationCanceledException, which the WebException
                    // handler does not catch.
                    token.ThrowIfCancellationRequested();
                    using (var stream = request.GetRequestStream()) { stream.Write(envelope.Bytes, 0, envelope.Bytes.Length); }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        string json = ReadLimited(response.GetResponseStream());
                        int code = (int)response.StatusCode;
                        // The body is read before this check, so an oversized body fails in
                        // ReadLimited even on a bad status.
                        if (code < 200 || code >= 300) throw new UserProblem("The form could not accept the details. Check your pairing code and try again.");
                        ParseSuccess(json);
                    }
                }
                catch (WebException ex)
                {
                    var serverResponse = ex.Response as HttpWebResponse;
                    if (serverResponse != null)
                    {
                        using (serverResponse)
                        {
                            string message = SafeServerMessage(ReadLimited(serverResponse.GetResponseStream()));
                            // Status-specific messages for 429, 409 and 410/404/403 take
                            // precedence over any message the server sent.
                            if (serverResponse.StatusCode == (HttpStatusCode)429) throw new UserProblem("Too many attempts. Wait a few minutes, then try sending again.");
                            if (serverResponse.StatusCode == HttpStatusCode.Conflict) throw new UserProblem("This code already received different details. Go back to your form. If you need another check, generate a new code and start over here.");
                            if (serverResponse.StatusCode == HttpStatusCode.Gone || serverResponse.StatusCode == HttpStatusCode.NotFound || serverResponse.StatusCode == HttpStatusCode.Forbidden)
                                throw new UserProblem("The code may have expired or be incorrect. Go back to your form for a new code, then choose Clear / start over here.");
                            if (message.Length > 0) throw new UserProblem(message);
                        }
                    }
                    // This is reached for network failures, cancellation, and error replies with
                    // no usable message.
                    throw new UserProblem("We could not confirm delivery. Your reviewed details are still here. Check your connection, then choose Try sending again. The same check will not be sent twice.");
                }
            }
        }

        /// <summary>
        /// Reads and disposes the stream, failing once the running total passes the limit. For
        /// example, with 2048-byte reads, eight full reads total 16384 bytes and are accepted, but
        /// any further byte fails.
        /// </summary>
        internal static string ReadLimited(Stream stream)
        {
            if (stream == null) throw new UserProblem("The server returned an empty response. Please try again.");
            using (stream)
            using (var copy = new MemoryStream())
            {
                byte[] buffer = new byte[2048]; int total = 0; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    if (total > ResponseLimitBytes) throw new UserProblem("The server response was unexpected. Please try again later.");
                    copy.Write(buffer, 0, read);
                }
                return Encoding.UTF8.GetString(copy.ToArray());
            }
        }
        /// <summary>
        /// Succeeds only for a JSON object whose "success" value is the boolean true, so
        /// {"success":"true"} or a missing key is rejected.
        /// </summary>
        internal static void ParseSuccess(string json)
        {
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = ResponseLimitBytes, RecursionLimit = 8 };
                var data = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object successObj;
                if (data == null || !data.TryGetValue("success", out successObj) || !(successObj is bool) || !(bool)successObj)
                    throw new UserProblem("We could not confirm delivery. Try sending again with the same code.");
            }
            catch (UserProblem) { throw; }
            catch { throw new UserProblem("We could not confirm delivery. Try sending again with the same code."); }
        }
        /// <summary>
        /// Returns "" for anything other than an object with a string "message", so the caller
        /// falls back to its generic text. Tags are removed with a regex before the text is passed
        /// to Schema.Clean with 350.
        /// </summary>
        internal static string SafeServerMessage(string json)
        {
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = ResponseLimitBytes, RecursionLimit = 8 };
                var data = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object messageObj;
                if (data == null || !data.TryGetValue("message", out messageObj) || !(messageObj is string)) return "";
                return Schema.Clean(System.Text.RegularExpressions.Regex.Replace((string)messageObj, "<[^>]*>", ""), 350);
            }
            catch { return ""; }
        }
    }
}
