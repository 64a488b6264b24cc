using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace LorriTix.Modules.SerialForge {
    /// <summary>
    /// A bad regex in settings must never crash an operation. Cached, case-insensitive,
    /// with a timeout: a pathological pattern yields "no match".
    /// </summary>
    internal static class SfRegex {
        private static readonly ConcurrentDictionary<string, Regex> Cache
            = new ConcurrentDictionary<string, Regex>(StringComparer.Ordinal);

        public static Regex Get(string pattern) {
            if (string.IsNullOrEmpty(pattern)) return null;
            // Invalid patterns are cached as null as well, so a bad pattern is compiled and
            // rejected only once.
            return Cache.GetOrAdd(pattern, p => {
                try {
                    return new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                        TimeSpan.FromSeconds(1));
                } catch (ArgumentException) {
                    return null;       // invalid → never matches; Validate reports it
                }
            });
        }

        /// <summary>Null when the pattern is valid; the parser message otherwise.</summary>
        public static string Validate(string pattern) {
            if (string.IsNullOrEmpty(pattern)) return null;
            // Validate compiles without the cache and without the timeout; it checks syntax only.
            try { new Regex(pattern); return null; }
            catch (ArgumentException ex) { return ex.Message; }
        }

        public static bool IsMatch(string pattern, string input) {
            Regex r = Get(pattern);
            // A timeout counts as no match, so a runaway pattern makes a condition false rather
            // than failing the operation.
            try { return r != null && r.IsMatch(input ?? ""); }
            catch (RegexMatchTimeoutException) { return false; }
        }
    }
}
