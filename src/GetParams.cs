using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalraDex
{
    /// <summary>
    /// Name/value pairs of a request, in the order they were added. SmartRequest writes them as
    /// the query string, or as a form-urlencoded body when they are PostParams.
    /// </summary>
    public class GetParams : List<KeyValuePair<string, string>>
    {
        public void Add(string name, string value)
        {
            Add(new KeyValuePair<string, string>(name, value));
        }

        // ints come here too; numbers are written the same on every machine.
        public void Add(string name, long value)
        {
            Add(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// "name=value&amp;..." with names and values URL-encoded, so text arrives as it was typed.
        /// </summary>
        public override string ToString()
        {
            return string.Join("&", this.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
        }
    }
}
