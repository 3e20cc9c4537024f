// Stand-in for the host's WQL engine: select <properties|*> from <class> [where <property> <op> <value> [and ...]],
// with quoted strings (backslash escapes), numbers, true, false and null as values and =, <>, != as operators.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal sealed class Wql
    {
        static readonly Regex Select = new Regex(@"^\s*select\s+(?<properties>.+?)\s+from\s+(?<class>\w+)(?:\s+where\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public string ClassName;
        public string[] Properties;
        public readonly List<(string Property, bool Equal, object Value)> Conditions = new List<(string, bool, object)>();

        public static Wql Parse(string query)
        {
            var match = Select.Match(query ?? string.Empty);
            if (!match.Success)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query " + query);
            }
            var properties = match.Groups["properties"].Value.Trim();
            var result = new Wql
            {
                ClassName = match.Groups["class"].Value,
                Properties = properties == "*" ? null : properties.Split(',').Select(item => item.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            };
            if (match.Groups["where"].Success)
            {
                result.ParseConditions(match.Groups["where"].Value, query);
            }
            return result;
        }

        void ParseConditions(string text, string query)
        {
            var position = 0;
            while (true)
            {
                // Only =, <> and != joined by and are read, so a condition with <, >, LIKE or OR,
                // which Windows' WQL accepts, fails here with InvalidQuery.
                var condition = new Regex(@"\G\s*(?<property>\w+)\s*(?<op>=|<>|!=)\s*", RegexOptions.IgnoreCase).Match(text, position);
                if (!condition.Success)
                {
                    throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query " + query);
                }
                position = condition.Index + condition.Length;
                var value = ReadValue(text, ref position, query);
                Conditions.Add((condition.Groups["property"].Value, condition.Groups["op"].Value == "=", value));
                var next = new Regex(@"\G\s*(and\s+|$)", RegexOptions.IgnoreCase).Match(text, position);
                if (!next.Success)
                {
                    throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query " + query);
                }
                if (next.Length == 0 || next.Index + next.Length >= text.Length)
                {
                    return;
                }
                position = next.Index + next.Length;
            }
        }

        static object ReadValue(string text, ref int position, string query)
        {
            if (position < text.Length && (text[position] == '\'' || text[position] == '"'))
            {
                var quote = text[position++];
                var value = new StringBuilder();
                while (position < text.Length && text[position] != quote)
                {
                    if (text[position] == '\\' && position + 1 < text.Length)
                    {
                        position++;
                    }
                    value.Append(text[position++]);
                }
                if (position++ >= text.Length)
                {
                    throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query " + query);
                }
                return value.ToString();
            }
            var word = new Regex(@"\G[^\s]+").Match(text, position);
            position += word.Length;
            switch (word.Value.ToLowerInvariant())
            {
                case "true": return true;
                case "false": return false;
                case "null": return null;
            }
            return decimal.TryParse(word.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query " + query);
        }

        public bool Matches(WmiClass wmiClass, System.Text.Json.Nodes.JsonObject instance) =>
            Conditions.All(condition => WmiRepository.Matches(wmiClass.Value(instance, condition.Property), condition.Value) == condition.Equal);
    }
}
