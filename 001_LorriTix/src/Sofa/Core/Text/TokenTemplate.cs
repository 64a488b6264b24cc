using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Sofa.Core.Localization;

namespace Sofa.Core.Text
{
    /// <summary>
    /// Fills templates such as <c>{FileName}_{Date:yyyyMMdd} {Cap:Name | upper | pad:4}</c>.
    /// A token is <c>{Name}</c>, <c>{Name:arg}</c>, optionally followed by <c>| filter</c> or
    /// <c>| filter:x</c> steps; <c>{{</c> and <c>}}</c> give literal braces. The resolver gets the
    /// name and the argument; a token it leaves null is the built-in <c>{Date:format}</c>, or empty.
    /// Filters: upper, pad:n (zeros on the left up to n characters), and, since a filter may
    /// supply or remove a value (SfTemplate), default:x (x when the value is empty) and trim.
    /// </summary>
    public static class TokenTemplate
    {
        private static readonly char[] Invalid = "\\/:*?\"<>|".ToCharArray();

        public static string Render(string template, Func<string, string, string> resolve)
        {
            var sb = new StringBuilder();
            foreach (var part in Parse(template))
            {
                if (part.Name == null) { sb.Append(part.Text); continue; }
                string value = resolve?.Invoke(part.Name, part.Arg);
                if (value == null && string.Equals(part.Name, "Date", StringComparison.OrdinalIgnoreCase))
                    value = DateTime.Now.ToString(string.IsNullOrEmpty(part.Arg) ? "yyyy-MM-dd" : part.Arg, CultureInfo.InvariantCulture);
                foreach (string filter in part.Filters) value = Filter(value ?? "", filter);
                sb.Append(value);
            }
            return sb.ToString();
        }

        /// <summary>The token names of the template, in order.</summary>
        public static IEnumerable<string> Tokens(string template)
        {
            return Parse(template).Where(p => p.Name != null).Select(p => p.Name).ToList();
        }

        /// <summary>The text with characters a Windows file name cannot hold replaced by '_'.</summary>
        public static string SafeFileName(string name)
        {
            if (name == null) return null;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name) sb.Append(c < 32 || Array.IndexOf(Invalid, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        private static string Filter(string value, string filter)
        {
            int colon = filter.IndexOf(':');
            string name = (colon >= 0 ? filter.Substring(0, colon) : filter).Trim().ToLowerInvariant();
            string arg = colon >= 0 ? filter.Substring(colon + 1).Trim() : "";
            switch (name)
            {
                case "upper": return value.ToUpper(L.Culture);
                case "trim": return value.Trim();
                case "pad": return value.Length > 0 && int.TryParse(arg, out int width) ? value.PadLeft(width, '0') : value;
                case "default": return value.Length == 0 ? arg : value;
                default: return value;
            }
        }

        private sealed class Part
        {
            public string Text;
            public string Name;
            public string Arg;
            public List<string> Filters;
        }

        /// <summary>Splits the template into literal text and tokens; a lone brace stays literal.</summary>
        private static List<Part> Parse(string template)
        {
            var parts = new List<Part>();
            var sb = new StringBuilder();
            string t = template ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if ((c == '{' || c == '}') && i + 1 < t.Length && t[i + 1] == c) { sb.Append(c); i++; continue; }
                int close = c == '{' ? t.IndexOf('}', i + 1) : -1;
                if (close < 0) { sb.Append(c); continue; }
                string[] steps = t.Substring(i + 1, close - i - 1).Split('|');
                int colon = steps[0].IndexOf(':');
                if (sb.Length > 0) { parts.Add(new Part { Text = sb.ToString() }); sb.Clear(); }
                parts.Add(new Part
                {
                    Name = (colon >= 0 ? steps[0].Substring(0, colon) : steps[0]).Trim(),
                    Arg = colon >= 0 ? steps[0].Substring(colon + 1).Trim() : null,
                    Filters = steps.Skip(1).ToList()
                });
                i = close;
            }
            if (sb.Length > 0) parts.Add(new Part { Text = sb.ToString() });
            return parts;
        }
    }
}
