/*
 * Tests drive the checker from end to end. One runs the self-test through Program.Main and reads
 * the JSON it writes. One runs a real hardware collection and compares the fields with fixed
 * expected values. One sends envelopes to an UploadRoute on a free loopback port to check
 * delivery, a repeat send and refusals. The last two feed Schema.Validate edited copies of the
 * demo fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using AlvaRio.FormServer;
using Xunit;

namespace AlvaRio.SellerChecker.Tests
{
    public class CheckerTests
    {
        [Fact]
        public void SelfTestThroughProgramPassesAndWritesResult()
        {
            var path = Path.GetTempFileName();
            Assert.Equal(0, Program.Main(new[] { "--self-test", path }));
            var written = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            Assert.Equal(true, written["passed"]);
            File.Delete(path);
        }

        [Fact]
        public void RealCheckReadsTheStandInMachine()
        {
            var result = new HardwareCollector(new WindowsHardwareSource()).Collect(CancellationToken.None, _ => { });
            Assert.Empty(result.Missing);
            Assert.Equal("Lenovo", result.Fields["brand"]);
            Assert.Equal("ThinkPad T14 Gen 2i", result.Fields["model"]);
            Assert.Equal("16 GB", result.Fields["ram"]);
            Assert.Equal("512 GB NVMe SSD", result.Fields["storage"]);
            Assert.Contains("13.9 inches", result.Fields["display_details"]);
            Assert.Equal("88.49", result.Fields["battery_health_percent"]);
            Assert.DoesNotContain(result.Fields.Values, value => value.Contains("SanDisk") || value.Contains("DisplayLink"));
        }

        [Fact]
        public void SendDeliversOnceAndReportsTheFormsRefusals()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // the UploadRoute can listen on it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var route = new UploadRoute(port, new[] { "ABCDEFGH" });
            route.Start();
            try
            {
                Environment.SetEnvironmentVariable("ALVARIO_CHECKER_ENDPOINT", "http://127.0.0.1:" + port + UploadRoute.Path);
                var fields = DemoData.Result().Fields;
                var first = new UploadEnvelope("abcd-efgh", fields, DateTime.UtcNow);
                UploadClient.Send(first, CancellationToken.None);
                Assert.Equal("DEMO Latitude 5420", route.Stored["ABCDEFGH"]["model"]);
                UploadClient.Send(first, CancellationToken.None);
                var conflict = Assert.Throws<UserProblem>(() => UploadClient.Send(new UploadEnvelope("ABCDEFGH", fields, DateTime.UtcNow), CancellationToken.None));
                Assert.Contains("already received different details", conflict.Message);
                var unknown = Assert.Throws<UserProblem>(() => UploadClient.Send(new UploadEnvelope("JKLMNPQR", fields, DateTime.UtcNow), CancellationToken.None));
                Assert.Contains("may have expired or be incorrect", unknown.Message);
            }
            finally { route.Stop(); }
        }

        /// <summary>
        /// Works on a copy of the demo fields: a null value removes the key, and any other value
        /// replaces it.
        /// </summary>
        private static Dictionary<string, string> Demo(string key, string value)
        {
            var fields = new Dictionary<string, string>(DemoData.Result().Fields);
            if (value == null) fields.Remove(key); else fields[key] = value;
            return fields;
        }

        [Fact]
        public void ValidateRefusesBatteryReadingsThatDoNotComeTogether()
        {
            // Cases: full capacity missing, design capacity blank (and so dropped), unit missing,
            // a reading above 1,000,000, and the unit given without either reading.
            Assert.Throws<UserProblem>(() => Schema.Validate(Demo("battery_full_charge_capacity", null)));
            Assert.Throws<UserProblem>(() => Schema.Validate(Demo("battery_design_capacity", "")));
            Assert.Throws<UserProblem>(() => Schema.Validate(Demo("battery_capacity_unit", null)));
            Assert.Throws<UserProblem>(() => Schema.Validate(Demo("battery_full_charge_capacity", "1000001")));
            Assert.Throws<UserProblem>(() => Schema.Validate(new Dictionary<string, string> { { "model", "X1" }, { "battery_capacity_unit", "mWh" } }));
        }

        [Fact]
        public void ValidateLeavesOutHealthWithoutCapacitiesAndUnknownValues()
        {
            // Health without capacities is dropped. " Not sure " is trimmed and then matches
            // Unknown, "unknown" matches, and whitespace cleans to empty, so only model survives.
            var typed = new Dictionary<string, string> { { "model", "Latitude 5420" }, { "battery_health_percent", "90" }, { "ram", " Not sure " }, { "graphics", "unknown" }, { "storage", "  " } };
            var valid = Schema.Validate(typed);
            Assert.Equal(new[] { "model" }, valid.Keys.ToArray());
            // Validate leaves its input dictionary unchanged.
            Assert.Equal(5, typed.Count);
            // Health alone is removed, which leaves nothing to send.
            Assert.Throws<UserProblem>(() => Schema.Validate(new Dictionary<string, string> { { "battery_health_percent", "90" } }));
        }
    }
}
