using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalsaTix.Services
{
    /// <summary>
    /// A flat JSON object of string properties, written in the order they were added. A null value
    /// is written as null.
    /// </summary>
    internal class SimpleJsonObject
    {
        private readonly List<KeyValuePair<string, string>> _properties = new List<KeyValuePair<string, string>>();

        internal void AddProperty(string name, string value)
        {
            _properties.Add(new KeyValuePair<string, string>(name, value));
        }

        public override string ToString()
        {
            return "{" + string.Join(",", _properties.Select(x => Quote(x.Key) + ":" + (x.Value == null ? "null" : Quote(x.Value)))) + "}";
        }

        private static string Quote(string text)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in text)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
