/*
 * Builds the upload payload once, at construction. The code is normalized and the reviewed fields
 * are validated through Schema. The payload is then serialized to JSON and UTF-8 bytes, which are
 * held in read-only fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace AlvaRio.SellerChecker
{
    internal sealed class UploadEnvelope
    {
        internal readonly string UploadId;
        internal readonly string Code;
        internal readonly string Json;
        internal readonly byte[] Bytes;

        internal UploadEnvelope(string code, Dictionary<string, string> reviewed, DateTime collectedAt)
        {
            Code = Schema.NormalizeCode(code);
            var fields = Schema.Validate(reviewed);
            // A new GUID is created for each envelope, so every construction gets its own upload
            // id.
            UploadId = Guid.NewGuid().ToString("D");
            var payload = new Dictionary<string, object>
            {
                {"code", Code},
                {"upload_id", UploadId},
                {"schema_version", 1},
                {"platform", "windows"},
                {"collector_version", "1.1.0"},
                {"collected_at", collectedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)},
                {"confirmed", true},
                {"fields", fields}
            };
            Json = new JavaScriptSerializer().Serialize(payload);
            Bytes = Encoding.UTF8.GetBytes(Json);
            // The 16384 limit counts UTF-8 bytes, so non-ASCII text uses more of it than its
            // character count suggests.
            if (Bytes.Length > 16384)
                throw new UserProblem("The details are too long to send. Please shorten the longer descriptions.");
        }
    }
}
