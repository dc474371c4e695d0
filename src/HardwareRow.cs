/*
 * Wraps one queried row of property values, keyed by property name, and reads it leniently: an
 * absent or null value gives empty text, 0 or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlvaRio.SellerChecker
{
    internal sealed class HardwareRow : Dictionary<string, object>
    {
        internal string Text(string property)
        {
            object value;
            if (!TryGetValue(property, out value) || value == null) return "";
            return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
        }

        internal double Number(string property)
        {
            double value;
            return TryNumber(property, out value) ? value : 0;
        }

        internal bool TryNumber(string property, out double number)
        {
            number = 0;
            object value;
            if (!TryGetValue(property, out value) || value == null) return false;
            var type = Convert.GetTypeCode(value);
            // TypeCode SByte through Decimal covers only numeric types, so Char, Boolean and
            // numeric strings such as "12" are refused rather than converted.
            if (type < TypeCode.SByte || type > TypeCode.Decimal) return false;
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // NaN and infinities count as no number, so Number gives 0 for them, the same as for a
            // missing value.
            if (!double.IsNaN(number) && !double.IsInfinity(number)) return true;
            number = 0;
            return false;
        }

        internal bool Flag(string property)
        {
            object value;
            // Only a boxed bool that is true counts; the text "true" or the number 1 gives false.
            return TryGetValue(property, out value) && value is bool && (bool)value;
        }
    }
}
