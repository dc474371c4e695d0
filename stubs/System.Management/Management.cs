// Stand-in for Windows' System.Management (WMI) on machines without Windows.
// Mono picks this assembly up from MONO_PATH (see stubs/run) in place of its own, which throws.
// It answers WQL selects from a machine file, JSON, named by ALVARIO_MACHINE_FILE:
// { "<scope>": { "<class>": [ { "<property>": value, ... }, ... ] }, ... }
// Only the types and members that the checker calls are here, with the framework's names and signatures.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace System.Management
{
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        InvalidQuery = unchecked((int)0x80041017),
        CallCanceled = unchecked((int)0x80041032)
    }

    public class EnumerationOptions
    {
        public bool Rewindable { get; set; } = true;
        public bool ReturnImmediately { get; set; } = true;
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;
        internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string propertyName]
        {
            get
            {
                // A missing property throws ArgumentException in this stub, whereas
                // System.Management throws ManagementException.
                if (!properties.TryGetValue(propertyName, out var value)) throw new ArgumentException("Not found: " + propertyName);
                return value;
            }
            set { properties[propertyName] = value; }
        }
    }

    public delegate void ObjectReadyEventHandler(object sender, ObjectReadyEventArgs e);
    public delegate void CompletedEventHandler(object sender, CompletedEventArgs e);

    public class ObjectReadyEventArgs : EventArgs
    {
        internal ObjectReadyEventArgs(ManagementBaseObject newObject) { NewObject = newObject; }
        public ManagementBaseObject NewObject { get; }
    }

    public class CompletedEventArgs : EventArgs
    {
        internal CompletedEventArgs(ManagementStatus status) { Status = status; }
        public ManagementStatus Status { get; }
    }

    public class ManagementOperationObserver
    {
        private volatile bool canceled;
        public event ObjectReadyEventHandler ObjectReady;
        public event CompletedEventHandler Completed;

        public void Cancel() { canceled = true; }

        internal void Run(Func<List<Dictionary<string, object>>> query)
        {
            var status = ManagementStatus.NoError;
            try
            {
                foreach (var row in query())
                {
                    if (canceled) break;
                    ObjectReady?.Invoke(this, new ObjectReadyEventArgs(new ManagementBaseObject(row)));
                }
            }
            catch (FormatException) { status = ManagementStatus.InvalidQuery; }
            catch (Exception) { status = ManagementStatus.Failed; }
            if (canceled) status = ManagementStatus.CallCanceled;
            Completed?.Invoke(this, new CompletedEventArgs(status));
        }
    }

    public class ManagementObjectSearcher : Component
    {
        /// <summary>
        /// Only a plain SELECT of * or of named properties FROM a single class is accepted; WHERE
        /// clauses and other WQL, which the real searcher runs, end here with InvalidQuery status.
        /// </summary>
        private static readonly Regex Select = new Regex("^\\s*SELECT\\s+(\\*|\\w+(\\s*,\\s*\\w+)*)\\s+FROM\\s+(\\w+)\\s*$", RegexOptions.IgnoreCase);
        private readonly string scope;
        private readonly string queryString;

        /// <summary>
        /// This stub ignores the options, unlike System.Management, which applies them to the
        /// enumeration.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
        {
            this.scope = scope;
            this.queryString = queryString;
        }

        public void Get(ManagementOperationObserver watcher)
        {
            new Thread(() => watcher.Run(Answer)) { IsBackground = true }.Start();
        }

        private List<Dictionary<string, object>> Answer()
        {
            var match = Select.Match(queryString ?? "");
            if (!match.Success) throw new FormatException("Unparsed query: " + queryString);
            var selected = match.Groups[1].Value.Split(',').Select(p => p.Trim()).ToList();
            var machine = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Environment.GetEnvironmentVariable("ALVARIO_MACHINE_FILE"))) as Dictionary<string, object>;
            var classes = Find(machine, scope) as Dictionary<string, object>;
            var rows = Find(classes, match.Groups[3].Value) as IEnumerable ?? new object[0];
            var answer = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> row in rows)
            {
                var found = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in selected[0] == "*" ? row.Keys.ToList() : selected)
                    found[property] = Value(Find(row, property));
                answer.Add(found);
            }
            return answer;
        }

        private static object Find(Dictionary<string, object> map, string key)
        {
            return map?.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private static object Value(object json)
        {
            return json is ArrayList list ? list.ToArray() : json;
        }
    }
}
