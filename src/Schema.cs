/*
 * Defines the seller form's fields and checks what a user or the hardware check puts in them
 * before it is sent. Each Field pairs a key with the label, hint and character limit shown for it.
 * NormalizeCode turns a typed pairing code into its canonical 8-character form. Validate cleans
 * each value, drops blanks and "don't know" answers, and enforces the limits. It then hands the
 * result to ValidateBattery, which works out battery health itself from the two capacity readings.
 * Every refusal is a UserProblem whose message tells the user what to do.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AlvaRio.SellerChecker
{
    internal static class Schema
    {
        /// <summary>
        /// One form entry: Key is the name used in the field dictionaries, Label names the field in
        /// error messages, and Limit is the longest cleaned value, in characters, that Validate
        /// accepts.
        /// </summary>
        internal sealed class Field
        {
            internal readonly string Key;
            internal readonly string Label;
            internal readonly string Hint;
            internal readonly int Limit;
            internal Field(string key, string label, string hint, int limit) { Key = key; Label = label; Hint = hint; Limit = limit; }
        }

        /// <summary>
        /// Validate visits fields in this order, so it also sets the insertion order of the
        /// returned dictionary. Any battery_health_percent value supplied is replaced by
        /// ValidateBattery's own figure.
        /// </summary>
        internal static readonly Field[] Fields =
        {
            new Field("brand", "Brand", "The laptop's maker, such as Dell, HP or Lenovo.", 60),
            new Field("model", "Model", "The model name, often on a sticker underneath the laptop.", 160),
            new Field("processor", "Processor", "The chip that runs the laptop, such as Intel Core i5 or AMD Ryzen 5.", 200),
            new Field("ram", "Memory (RAM)", "How much working memory the laptop has, such as 8 GB or 16 GB.", 40),
            new Field("storage", "Storage", "The size and type of the built-in drive, such as 512 GB SSD.", 160),
            new Field("graphics", "Graphics", "The graphics chip that drives the screen.", 200),
            new Field("os_version", "Windows version", "The version of Windows installed now.", 160),
            new Field("ram_details", "Memory details", "How many memory modules, their speed and type.", 200),
            new Field("internal_drives", "Internal drives", "Each built-in drive. USB sticks and external drives are left out.", 600),
            new Field("display_details", "Screen", "The size of the built-in screen. External monitors are left out.", 160),
            new Field("battery_design_capacity", "Battery capacity when new", "What the battery held when it was new.", 20),
            new Field("battery_full_charge_capacity", "Battery capacity now", "What the battery holds when fully charged today.", 20),
            new Field("battery_capacity_unit", "Battery capacity unit", "The unit of the two capacity readings.", 10),
            new Field("battery_health_percent", "Battery health (%)", "How much of its capacity when new the battery still holds, worked out from the readings.", 10),
            new Field("battery_cycle_count", "Battery charge cycles", "How many times the battery has been charged in full.", 10),
            new Field("battery_condition", "Battery condition", "Anything you know about the battery, such as how long it lasts.", 300)
        };

        internal const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Matches a whole value such as "not sure", "N/A", "na", "dont know", "???" or "--",
        /// ignoring case and allowing one trailing "." or "!"; Validate treats a match as a blank
        /// answer.
        /// </summary>
        private static readonly Regex Unknown = new Regex("^(not sure|unsure|unknown|don'?t know|do not know|n/?a|\\?+|-+)[.!]?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Plain decimal with at most two fractional digits and no sign or separators: "52.5"
        /// passes, "52." and "5,000" fail.
        /// </summary>
        private static readonly Regex Capacity = new Regex("^[0-9]+(\\.[0-9]{1,2})?$");
        private static readonly Regex Cycles = new Regex("^[0-9]{1,5}$");

        /// <summary>
        /// Removes spaces and hyphens before upper-casing, so "abcd-efgh" becomes "ABCDEFGH". A
        /// null code counts as empty and fails the length check.
        /// </summary>
        internal static string NormalizeCode(string code)
        {
            var normalized = (code ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
            if (normalized.Length != 8 || normalized.Any(c => CodeAlphabet.IndexOf(c) < 0))
                throw new UserProblem("Enter the 8-character code shown on your form. It uses the letters A–Z (no I or O) and the numbers 2–9.");
            return normalized;
        }

        /// <summary>
        /// Removes every control character except \n and \r, then trims. It trims again after
        /// cutting to limit so the cut leaves no trailing spaces. For example, "  a\tb  " becomes
        /// "ab", and null becomes "".
        /// </summary>
        internal static string Clean(string value, int limit)
        {
            var text = new StringBuilder();
            foreach (var c in value ?? "")
                if (!char.IsControl(c) || c == '\n' || c == '\r') text.Append(c);
            var clean = text.ToString().Trim();
            return clean.Length > limit ? clean.Substring(0, limit).Trim() : clean;
        }

        /// <summary>
        /// A key outside Fields (ordinal, case-sensitive) fails the whole call before any value is
        /// looked at. Values go into a new dictionary.
        /// </summary>
        internal static Dictionary<string, string> Validate(Dictionary<string, string> fields)
        {
            foreach (var key in fields.Keys)
                if (!Fields.Any(f => f.Key == key))
                    throw new UserProblem("The detail \"" + key + "\" is not part of the form. Choose Clear / start over and check this laptop again.");
            var valid = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in Fields)
            {
                string raw;
                if (!fields.TryGetValue(field.Key, out raw)) continue;
                // Cleans without a limit so the length check below sees the whole value and
                // refuses it rather than cutting it short.
                var value = Clean(raw, int.MaxValue);
                if (value.Length == 0 || Unknown.IsMatch(value)) continue;
                if (value.Length > field.Limit)
                    throw new UserProblem(field.Label + " is too long. Shorten it to " + field.Limit + " characters or fewer.");
                valid[field.Key] = value;
            }
            // Runs after the per-field pass so it sees cleaned values with blank and unknown
            // answers already gone.
            ValidateBattery(valid);
            // Checked after ValidateBattery because that call removes any typed health. Input
            // holding only battery_health_percent therefore ends up empty here.
            if (valid.Count == 0)
                throw new UserProblem("There are no details to send. Choose Check this laptop, or type in the details you know.");
            return valid;
        }

        /// <summary>
        /// The design capacity, the full-charge capacity and the unit must come together: once any
        /// one is present, both readings must match Capacity and the unit must be exactly "mWh". A
        /// missing unit leaves unit null, which also fails.
        /// </summary>
        private static void ValidateBattery(Dictionary<string, string> valid)
        {
            string design, full, unit, cycles;
            var hasDesign = valid.TryGetValue("battery_design_capacity", out design);
            var hasFull = valid.TryGetValue("battery_full_charge_capacity", out full);
            var hasUnit = valid.TryGetValue("battery_capacity_unit", out unit);
            // Drops any supplied health so that the only health value kept is the one worked out
            // below.
            valid.Remove("battery_health_percent");
            if (hasDesign || hasFull || hasUnit)
            {
                const string reread = "The battery capacity readings are incomplete or invalid. Choose Clear / start over and check this laptop again.";
                if (!hasDesign || !hasFull || unit != "mWh" || !Capacity.IsMatch(design) || !Capacity.IsMatch(full)) throw new UserProblem(reread);
                var d = double.Parse(design, CultureInfo.InvariantCulture);
                var f = double.Parse(full, CultureInfo.InvariantCulture);
                // A design capacity above zero keeps the division below defined. A full-charge
                // capacity of 0 is allowed and gives a health of 0.
                if (d <= 0 || d > 1000000 || f > 1000000) throw new UserProblem(reread);
                // For example, design 57000 and full 50440 give 50440 / 57000 × 100 = 88.4912…,
                // which rounds to 88.49.
                var health = Math.Round(f / d * 100.0, 2, MidpointRounding.AwayFromZero);
                // Above 200 means the battery now holds more than twice its capacity when new.
                if (health > 200) throw new UserProblem("The battery capacity readings do not fit together. Choose Clear / start over and check this laptop again.");
                // "0.##" drops trailing zeros: 90.50 is stored as "90.5" and 100 as "100".
                valid["battery_health_percent"] = health.ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (valid.TryGetValue("battery_cycle_count", out cycles))
            {
                int count;
                // The regex allows at most five digits, so the parse cannot overflow, and
                // NumberStyles.None refuses signs and spaces. "0" is refused by the range check,
                // and the value is kept as the cleaned text.
                if (!Cycles.IsMatch(cycles) || !int.TryParse(cycles, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1 || count > 10000)
                    throw new UserProblem("Battery charge cycles must be a whole number from 1 to 10000. Correct it or leave it blank.");
            }
        }
    }
}
