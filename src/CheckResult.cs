/*
 * Holds one check's collected values by ordinal field name, the names of values not found, and the
 * UTC time the result was created.
 */
using System;
using System.Collections.Generic;

namespace AlvaRio.SellerChecker
{
    internal sealed class CheckResult
    {
        internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly List<string> Missing = new List<string>();
        internal DateTime CollectedAtUtc = DateTime.UtcNow;
    }
}
