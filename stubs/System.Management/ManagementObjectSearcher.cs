// Stand-in for WMI (System.Management), compiled into the program in place of the framework
// assembly. A query SELECT * FROM <Class> [WHERE P = "v" [OR P = "v"]...] returns one object per
// file in $STUB_DIR/<Class>/, each file holding Name=Value lines, filtered by the WHERE clause.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private static readonly Regex SELECT = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex CONDITION = new Regex(@"^\s*(\w+)\s*=\s*""([^""]*)""\s*$");
        private static readonly Regex OR = new Regex(@"\s+OR\s+", RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            // Only SELECT * with equality conditions joined by OR is understood here, and any
            // other query throws NotSupportedException, whereas real WMI accepts the rest of WQL.
            Match select = SELECT.Match(queryString);
            if (!select.Success)
            {
                throw new NotSupportedException("Query not supported by the WMI stand-in: " + queryString);
            }

            var conditions = new List<Match>();
            if (select.Groups[2].Success)
            {
                foreach (string condition in OR.Split(select.Groups[2].Value))
                {
                    Match match = CONDITION.Match(condition);
                    if (!match.Success)
                    {
                        throw new NotSupportedException("Condition not supported by the WMI stand-in: " + condition);
                    }
                    conditions.Add(match);
                }
            }

            // WQL compares strings without case.
            return StubFolder.readFolder(select.Groups[1].Value).Values
                .Where(properties => conditions.Count == 0 || conditions.Any(condition =>
                    properties.TryGetValue(condition.Groups[1].Value, out string value)
                    && string.Equals(value, condition.Groups[2].Value, StringComparison.OrdinalIgnoreCase)))
                .Select(properties => new ManagementObject(properties))
                .ToList();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// Every value comes back as a string, and a missing property throws ArgumentException,
        /// whereas real WMI returns typed values and throws ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            if (!properties.TryGetValue(propertyName, out string value))
            {
                throw new ArgumentException("Not found: " + propertyName);
            }
            return value;
        }
    }
}
