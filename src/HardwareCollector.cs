/*
 * Gathers a laptop's hardware details from an IHardwareSource into a CheckResult, one named stage
 * at a time: model, processor, memory, Windows version, graphics, internal storage, built-in
 * screen and battery. Each stage runs its queries inside Stage, which reports progress and lets
 * cancellation escape. Any other failure becomes an entry in result.Missing, so the later stages
 * still run. The static helpers turn raw rows into display strings and write them through Put. Put
 * drops unknown keys and empty values, so an absent field means the data was missing, failed a
 * check or was ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlvaRio.SellerChecker
{
    internal sealed class HardwareCollector
    {
        internal const int TotalTimeoutMs = 45000;

        private readonly IHardwareSource source;
        internal HardwareCollector(IHardwareSource source) { this.source = source; }

        /// <summary>
        /// Forwards to the source with the property list moved last, so call sites can list the
        /// properties as trailing arguments.
        /// </summary>
        private List<HardwareRow> Query(string scope, string name, CancellationToken token, params string[] properties)
        {
            return source.Query(scope, name, properties, token);
        }

        /// <summary>
        /// Runs the stages in a fixed order on the calling thread and sets CollectedAtUtc only
        /// after the last one. A cancellation at any stage throws before that point, so no partly
        /// filled result is returned.
        /// </summary>
        internal CheckResult Collect(CancellationToken token, Action<string> progress)
        {
            var result = new CheckResult();
            Stage(result, "Laptop model", token, progress, () =>
            {
                // Only the first computer-system row is used. The brand is reduced to a short
                // vendor name, and placeholder model strings are blanked.
                var row = Query("root\\cimv2", "Win32_ComputerSystem", token, "Manufacturer", "Model").FirstOrDefault();
                if (row != null)
                {
                    Put(result, "brand", Brand(row.Text("Manufacturer")));
                    Put(result, "model", ValidModel(row.Text("Model")));
                }
            });
            Stage(result, "Processor", token, progress, () =>
            {
                var rows = Query("root\\cimv2", "Win32_Processor", token, "Name");
                // Identical names from several processors collapse into one entry, and empty names
                // are skipped before joining.
                Put(result, "processor", string.Join("; ", rows.Select(r => r.Text("Name")).Where(s => s.Length > 0).Distinct()));
            });
            Stage(result, "Memory", token, progress, () => AddMemory(result, Query("root\\cimv2", "Win32_PhysicalMemory", token, "Capacity", "ConfiguredClockSpeed", "Speed", "SMBIOSMemoryType")));
            Stage(result, "Windows version", token, progress, () =>
            {
                var row = Query("root\\cimv2", "Win32_OperatingSystem", token, "Caption", "Version", "OSArchitecture").FirstOrDefault();
                // Empty parts are dropped before joining, so a missing architecture gives "Caption
                // · Version" with no trailing separator.
                if (row != null) Put(result, "os_version", string.Join(" · ", new[] {row.Text("Caption"), row.Text("Version"), row.Text("OSArchitecture")}.Where(s => s.Length > 0)));
            });
            Stage(result, "Graphics", token, progress, () =>
            {
                var rows = Query("root\\cimv2", "Win32_VideoController", token, "Name");
                // Adapters whose names look like USB, remote, virtual or mirroring displays are
                // excluded. "usb" must match as a whole word.
                var names = rows.Select(r => r.Text("Name"))
                    .Where(s => s.Length > 0 &&
                        !Regex.IsMatch(s, "displaylink|\\busb\\b|remote|virtual|indirect|mirage|basic display|rdp", RegexOptions.IgnoreCase))
                    .Distinct();
                Put(result, "graphics", string.Join("; ", names));
            });
            Stage(result, "Internal storage", token, progress, () =>
            {
                var physical = Query("root\\cimv2", "Win32_DiskDrive", token, "Index", "Model", "Size", "MediaType", "Capabilities");
                var storageDisks = Query("root\\Microsoft\\Windows\\Storage", "MSFT_Disk", token, "Number", "BusType", "Size");
                var disks = new List<HardwareRow>();
                // At most the first eight physical drives are considered. Each must pair with
                // exactly one storage-API disk that has the same number and a size within
                // SameDiskSize's tolerance.
                foreach (var row in physical.Take(8))
                {
                    token.ThrowIfCancellationRequested();
                    int number;
                    if (!TryDiskNumber(row, "Index", out number)) continue;
                    var matches = storageDisks.Where(d =>
                    {
                        int sn; double legacySize, exactSize;
                        return TryDiskNumber(d, "Number", out sn) && sn == number &&
                            row.TryNumber("Size", out legacySize) && d.TryNumber("Size", out exactSize) &&
                            SameDiskSize(legacySize, exactSize);
                    }).ToList();
                    // ConfirmFixedDrive comes last in the short-circuit chain, so the source is
                    // asked only about drives that already passed the cheaper checks.
                    if (matches.Count != 1 || !IsInternalCandidate(row, matches[0]) || !source.ConfirmFixedDrive(number, token))
                        continue;
                    // The matched bus type is copied into the physical row because AddDrives reads
                    // it from there to choose the label.
                    row["BusType"] = matches[0].Number("BusType");
                    disks.Add(row);
                }
                AddDrives(result, disks);
            });
            Stage(result, "Built-in screen", token, progress, () =>
            {
                var connections = Query("root\\wmi", "WmiMonitorConnectionParams", token, "Active", "InstanceName", "VideoOutputTechnology");
                var dimensions = Query("root\\wmi", "WmiMonitorBasicDisplayParams", token, "Active", "InstanceName", "MaxHorizontalImageSize", "MaxVerticalImageSize");
                AddDisplay(result, connections, dimensions);
            });
            Stage(result, "Battery", token, progress, () =>
            {
                var design = Query("root\\wmi", "BatteryStaticData", token, "InstanceName", "DesignedCapacity", "Capabilities");
                var full = Query("root\\wmi", "BatteryFullChargedCapacity", token, "InstanceName", "FullChargedCapacity");
                List<HardwareRow> cycles;
                // The cycle-count query has its own catch, so its failure only leaves the cycle
                // count out while capacities and health are still reported. Cancellation is
                // rethrown, as in Stage.
                try { cycles = Query("root\\wmi", "BatteryCycleCount", token, "InstanceName", "CycleCount"); }
                catch (OperationCanceledException) { throw; }
                catch { cycles = new List<HardwareRow>(); }
                AddBattery(result, design, full, cycles);
            });
            result.CollectedAtUtc = DateTime.UtcNow;
            return result;
        }

        /// <summary>
        /// Checks cancellation before announcing the stage, so no progress message appears for a
        /// stage that won't run. Any other exception adds the label to Missing and is swallowed,
        /// and values Put before the failure stay in the result.
        /// </summary>
        private static void Stage(CheckResult result, string label, CancellationToken token, Action<string> progress, Action action)
        {
            token.ThrowIfCancellationRequested();
            progress("Checking " + label.ToLowerInvariant() + "…");
            try { action(); }
            catch (OperationCanceledException) { throw; }
            catch { result.Missing.Add(label); }
        }

        /// <summary>
        /// Keys absent from Schema.Fields are ignored. The value is cleaned with the field's limit
        /// and stored only if something remains, so an empty value neither creates nor overwrites
        /// an entry.
        /// </summary>
        internal static void Put(CheckResult result, string key, string value)
        {
            var field = Schema.Fields.FirstOrDefault(f => f.Key == key);
            if (field == null) return;
            var clean = Schema.Clean(value, field.Limit);
            if (clean.Length > 0) result.Fields[key] = clean;
        }

        /// <summary>
        /// Tests run in order on the lower-cased name and the first match wins. "Alienware" maps to
        /// Dell, and "HP Inc." matches by its "hp " prefix. "hp" is never searched as a substring,
        /// so other names that contain those letters fall through. Unrecognized names give "Other"
        /// and blank ones give an empty string.
        /// </summary>
        internal static string Brand(string manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer)) return "";
            var m = manufacturer.ToLowerInvariant();
            if (m.Contains("dell") || m.Contains("alienware")) return "Dell";
            if (m == "hp" || m.StartsWith("hp ") || m.Contains("hewlett")) return "HP";
            if (m.Contains("lenovo")) return "Lenovo";
            if (m.Contains("asus")) return "ASUS";
            if (m.Contains("acer")) return "Acer";
            if (m.Contains("micro-star") || m == "msi") return "MSI";
            if (m.Contains("microsoft")) return "Microsoft";
            if (m.Contains("samsung")) return "Samsung";
            if (m.Contains("apple")) return "Apple";
            return "Other";
        }

        internal static string ValidModel(string model)
        {
            // The pattern is anchored at the start and case-insensitive, so "To Be Filled By
            // O.E.M." becomes empty. A model that only contains those words later is kept, and
            // null gives an empty string.
            return Regex.IsMatch(model ?? "", "^(to be filled|system product name|default string|unknown|not specified)", RegexOptions.IgnoreCase) ? "" : (model ?? "");
        }

        internal static string MemorySize(double bytes)
        {
            // The negated test also rejects NaN. Sizes use binary gigabytes with at most one
            // decimal: 8589934592 bytes gives "8 GB" and 8053063680 gives "7.5 GB".
            if (!(bytes > 0)) return "";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture) + " GB";
        }

        internal static string DriveSize(double bytes)
        {
            // Sizes use decimal units: 512110190592 bytes gives "512 GB". From 10^12 bytes up the
            // result switches to TB with up to two decimals, so 1000204886016 gives "1 TB".
            if (bytes <= 0) return "";
            if (bytes >= 1000000000000.0) return (bytes / 1000000000000.0).ToString("0.##", CultureInfo.InvariantCulture) + " TB";
            return (bytes / 1000000000.0).ToString("0", CultureInfo.InvariantCulture) + " GB";
        }

        internal static void AddMemory(CheckResult result, List<HardwareRow> rows)
        {
            // If any row lacks a positive capacity, nothing is written, so ram appears only when
            // every module's capacity is known.
            if (rows.Count == 0 || rows.Any(r => { double c; return !r.TryNumber("Capacity", out c) || c <= 0; })) return;
            var modules = rows.Where(r => r.Number("Capacity") > 0).ToList();
            if (modules.Count == 0) return;
            var total = modules.Sum(r => r.Number("Capacity"));
            Put(result, "ram", MemorySize(total));
            var details = new List<string> { modules.Count + (modules.Count == 1 ? " memory module" : " memory modules") };
            // Each module contributes its configured clock if that is positive, otherwise its
            // rated speed. Values outside 1–19999 are dropped and duplicates are merged. Two 8 GiB
            // modules of type 26 at 3200 give ram "16 GB" and details "2 memory modules; 3200 MHz;
            // DDR4".
            var clocks = modules.Select(r => r.Number("ConfiguredClockSpeed") > 0 ? r.Number("ConfiguredClockSpeed") : r.Number("Speed"))
                .Where(n => n > 0 && n < 20000).Distinct().Select(n => n.ToString("0", CultureInfo.InvariantCulture) + " MHz");
            details.AddRange(clocks);
            var types = new Dictionary<int, string> {{24,"DDR3"},{26,"DDR4"},{29,"LPDDR3"},{30,"LPDDR4"},{34,"DDR5"},{35,"LPDDR5"}};
            // Only type codes present in the table produce a label; other codes add nothing.
            details.AddRange(modules.Select(r => (int)r.Number("SMBIOSMemoryType")).Where(types.ContainsKey).Distinct().Select(n => types[n]));
            Put(result, "ram_details", string.Join("; ", details));
        }

        internal static bool IsInternalCandidate(HardwareRow physical, HardwareRow disk)
        {
            // A drive qualifies only if it has a positive size, a bus type in the accepted set, a
            // media type that doesn't mention removable or external, and no value of 7 in its
            // Capabilities array.
            if (physical.Number("Size") <= 0 || !new[] { 3, 8, 10, 11, 17, 19 }.Contains((int)disk.Number("BusType"))) return false;
            if (Regex.IsMatch(physical.Text("MediaType"), "removable|external", RegexOptions.IgnoreCase)) return false;
            object v;
            if (physical.TryGetValue("Capabilities", out v) && v is Array)
                foreach (var c in (Array)v) if (Convert.ToInt32(c, CultureInfo.InvariantCulture) == 7) return false;
            return true;
        }

        internal static bool SameDiskSize(double legacy, double exact)
        {
            // The tolerance is the smaller of 16 MiB and 1% of the exact size. For a 512 GB disk
            // the cap is 16 MiB, while for a 1 GB disk it is 10 MB.
            return legacy > 0 && exact > 0 && Math.Abs(exact - legacy) <= Math.Min(16777216.0, exact * 0.01);
        }

        internal static bool TryDiskNumber(HardwareRow row, string property, out int number)
        {
            number = -1;
            double value;
            // Accepts only whole numbers from 0 to 128. Values such as 2.5, -1 or 129 fail and
            // leave number at -1.
            if (!row.TryNumber(property, out value) || value < 0 || value > 128 || Math.Floor(value) != value) return false;
            number = (int)value;
            return true;
        }

        internal static void AddDrives(CheckResult result, List<HardwareRow> rows)
        {
            var names = new List<string>(); var details = new List<string>();
            foreach (var r in rows)
            {
                // Bus type 17 is labeled as an NVMe SSD and every other accepted bus as an
                // internal drive. Names are joined with " + " for the summary, while details list
                // model and size one per line.
                var type = r.Number("BusType") == 17 ? " NVMe SSD" : " internal drive";
                names.Add(DriveSize(r.Number("Size")) + type);
                details.Add(r.Text("Model") + " — " + DriveSize(r.Number("Size")) + type);
            }
            Put(result, "storage", string.Join(" + ", names));
            Put(result, "internal_drives", string.Join("\n", details));
        }

        internal static void AddDisplay(CheckResult result, List<HardwareRow> connections, List<HardwareRow> dimensions)
        {
            // There must be exactly one active connection with one of the listed output
            // technologies and a non-empty instance name. Zero or several leave the field unset.
            var panels = connections.Where(r => r.Flag("Active") && new[] {6.0, 11.0, 13.0, 2147483648.0 }.Contains(r.Number("VideoOutputTechnology"))).ToList();
            if (panels.Count != 1 || panels[0].Text("InstanceName").Length == 0) return;
            var sizes = dimensions.Where(r => r.Flag("Active") && string.Equals(r.Text("InstanceName"), panels[0].Text("InstanceName"), StringComparison.Ordinal)).ToList();
            if (sizes.Count != 1) return;
            var h = sizes[0].Number("MaxHorizontalImageSize"); var v = sizes[0].Number("MaxVerticalImageSize");
            if (h <= 0 || v <= 0) return;
            // Image sizes are treated as centimetres: 34 × 19 gives a diagonal of about 38.95 cm,
            // which is 15.3 inches. Results outside 7–25 inches are discarded.
            var inches = Math.Sqrt(h*h + v*v) / 2.54;
            if (inches < 7 || inches > 25) return;
            Put(result, "display_details", "Built-in panel, approximately " + inches.ToString("0.0", CultureInfo.InvariantCulture) + " inches");
        }

        internal static void AddBattery(CheckResult result, List<HardwareRow> design, List<HardwareRow> full, List<HardwareRow> cycles)
        {
            // Requires exactly one battery in both the static and full-charge lists, matched by
            // identical instance name.
            if (design.Count != 1 || full.Count != 1) return;
            var instance = design[0].Text("InstanceName");
            if (instance.Length == 0 || !string.Equals(instance, full[0].Text("InstanceName"), StringComparison.Ordinal)) return;
            double cap;
            // Capabilities must be a whole number that fits in 32 bits before the flag tests. The
            // top bit must be set and the two bits below it must be clear.
            if (!design[0].TryNumber("Capabilities", out cap) || cap < 0 || cap > 4294967295 || Math.Floor(cap) != cap) return;
            var capability = (uint)cap;
            if ((capability & 0x80000000u) == 0 || (capability & 0x60000000u) != 0) return;
            double d, f;
            if (!design[0].TryNumber("DesignedCapacity", out d) || !full[0].TryNumber("FullChargedCapacity", out f)) return;
            if (d <= 0 || d > 1000000 || f < 0 || f > 1000000) return;
            // Health is full-charge capacity over design capacity as a percentage, rounded to two
            // places away from zero: 42500 over 50000 gives 85. Readings above 200% are rejected.
            var health = Math.Round(f / d * 100.0, 2, MidpointRounding.AwayFromZero);
            if (health > 200) return;
            Put(result, "battery_design_capacity", d.ToString("0.##", CultureInfo.InvariantCulture));
            Put(result, "battery_full_charge_capacity", f.ToString("0.##", CultureInfo.InvariantCulture));
            Put(result, "battery_capacity_unit", "mWh");
            Put(result, "battery_health_percent", health.ToString("0.##", CultureInfo.InvariantCulture));
            // The cycle count is added only when exactly one row matches the battery's instance
            // name and holds a whole number from 1 to 10000.
            var matching = cycles.Where(r => string.Equals(r.Text("InstanceName"), instance, StringComparison.Ordinal)).ToList();
            double count;
            if (matching.Count == 1 && matching[0].TryNumber("CycleCount", out count) && count > 0 && count <= 10000 && Math.Floor(count) == count)
                Put(result, "battery_cycle_count", count.ToString("0", CultureInfo.InvariantCulture));
        }
    }
}
