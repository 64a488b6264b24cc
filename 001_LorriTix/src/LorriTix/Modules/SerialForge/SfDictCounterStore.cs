/*
 * Keeps counters as entries in a string key/value dictionary that offers an atomic add-if-absent.
 * SfMemoryDictionary is an in-process version of that dictionary, guarded by a lock. For each
 * counter and scope, SfDictCounterStore stores one claim entry per number, one max entry and one
 * low-water entry, with escaped names. Allocate gets a start candidate from Candidate, then walks
 * the grid and tries TryAdd on claim keys until one succeeds. After that it raises the max and, in
 * next-free mode, advances the low-water. Release deletes the claim and may lower the low-water;
 * Peek walks the grid the same way but claims nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// In-memory dictionary-item store.
    /// </summary>
    internal sealed class SfMemoryDictionary : ISfAtomicDictionary
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Keys are compared ordinally, so names differing only in case are separate entries.
        /// </summary>
        public readonly Dictionary<string, string> Data =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public bool TryGet(string key, out string value)
        { lock (_sync) return Data.TryGetValue(key, out value); }

        public void Set(string key, string value) { lock (_sync) Data[key] = value; }

        public bool TryAdd(string key, string value)
        {
            // The check and the insert share one lock, so among concurrent callers only one gets
            // true for a given key.
            lock (_sync)
            {
                if (Data.ContainsKey(key)) return false;
                Data[key] = value;
                return true;
            }
        }

        public void Remove(string key) { lock (_sync) Data.Remove(key); }

        /// <summary>
        /// Matches a substring anywhere in the key, not just a prefix, so callers filter again with
        /// StartsWith. The result is copied to a list and can be enumerated after the lock is
        /// released.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Find(string sub)
        { lock (_sync) return Data.Where(kv => kv.Key.Contains(sub)).ToList(); }

        public string Describe() { return "memory-dict"; }
    }

    /// <summary>
    /// Counters stored as dictionary items: one claim item per allocated
    /// number ("n|counter|scope|000000000042"), a max mirror item
    /// ("m|counter|scope") and a low-water item ("l|counter|scope").
    ///
    /// Allocation adds the claim item with TryAdd, so two clients can never
    /// both allocate the same number; the loser just moves on to the next one.
    /// </summary>
    internal sealed class SfDictCounterStore : ISfCounterStore
    {
        private readonly ISfAtomicDictionary _d;
        /// <summary>
        /// Upper bound on candidates tried by each Allocate or Peek.
        /// </summary>
        public const int MaxProbe = 100000;

        public SfDictCounterStore(ISfAtomicDictionary dict) { _d = dict; }

        public string Describe() { return "vault-dictionary:" + _d.Describe(); }
        public bool CanRelease { get { return true; } }
        public bool CanRegister { get { return true; } }
        public void EnsureReady() { }

        // -------------------- key layout --------------------

        public static string Esc(string s) { return (s ?? "").Replace("%", "%25").Replace("|", "%7C"); }
        /// <summary>
        /// Reverses Esc. Esc encodes % before |, so "a|b%" becomes "a%7Cb%25", and this decodes %7C
        /// before %25 to get back "a|b%".
        /// </summary>
        public static string Unesc(string s) { return (s ?? "").Replace("%7C", "|").Replace("%25", "%"); }

        private static string Base(string c, string s)
        {
            // The trailing bar keeps the claim prefix for counter "ab" from matching counter
            // "abc".
            return Esc(c) + "|" + Esc(s) + "|";
        }
        private static string ClaimKey(string c, string s, long n)
        {
            // Pads to 12 digits, for example 42 becomes 000000000042.
            return "n|" + Base(c, s) + n.ToString("D12", CultureInfo.InvariantCulture);
        }
        private static string MaxKey(string c, string s)
        {
            // Escaping keeps | out of the names, so List can split this key into exactly two
            // parts.
            return "m|" + Esc(c) + "|" + Esc(s);
        }
        private static string LowKey(string c, string s)
        {
            return "l|" + Esc(c) + "|" + Esc(s);
        }

        private long? ReadLong(string key)
        {
            string v;
            long n;
            // A missing or unparseable entry reads as null.
            return (_d.TryGet(key, out v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                ? (long?)n : null;
        }

        private static string Stamp(string user, string label)
        {
            // The claim value is user|UTC timestamp in ISO "s" format|label.
            return user + "|" + DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture) + "|" + label;
        }

        public SfAllocated Allocate(SfAllocRequest r)
        {
            long step = r.Step <= 0 ? 1 : r.Step;
            long cand = Candidate(r);
            for (int probe = 0; probe < MaxProbe; probe++)
            {
                // TryGet skips visibly claimed numbers, but TryAdd decides the claim. If another
                // client claims the number between the two calls, TryAdd returns false and the
                // loop moves on.
                if (!_d.TryGet(ClaimKey(r.Counter, r.Scope, cand), out _)
                    && _d.TryAdd(ClaimKey(r.Counter, r.Scope, cand), Stamp(r.User, r.Label)))
                {
                    RaiseMax(r.Counter, r.Scope, cand);
                    if (r.Mode != SfAllocMode.MaxPlusOne)
                        _d.Set(LowKey(r.Counter, r.Scope), (cand + step).ToString(CultureInfo.InvariantCulture));
                    return new SfAllocated { Counter = r.Counter, Scope = r.Scope, Number = cand, Releasable = true };
                }
                cand += step;
            }
            // Reached only after MaxProbe consecutive candidates were all claimed.
            throw new InvalidOperationException(
                "SerialForge: no free number found for " + r.Counter + " / " + r.Scope);
        }

        /// <summary>
        /// Starting candidate: for MaxPlusOne the mirror-item max plus one step;
        /// otherwise the low-water item when it lies on the grid, else the first
        /// free number found by scanning the claim items.
        /// </summary>
        private long Candidate(SfAllocRequest r)
        {
            long step = r.Step <= 0 ? 1 : r.Step;
            if (r.Mode == SfAllocMode.MaxPlusOne)
                return SfCounterMath.NextMax(ReadLong(MaxKey(r.Counter, r.Scope)), r.Start, step);

            // NextFree: lowest released number if it is on the grid, otherwise scan the claims.
            long? low = ReadLong(LowKey(r.Counter, r.Scope));
            // An aligned low-water is used even if it is already claimed; Allocate's probe loop
            // then steps past it.
            if (low.HasValue && SfCounterMath.IsAligned(low.Value, r.Start, step))
                return low.Value;
            // Without a usable low-water, every claim for this counter and scope is read to find
            // the first gap.
            return SfCounterMath.NextFree(
                new HashSet<long>(UsedNumbers(r.Counter, r.Scope)), r.Start, step);
        }

        private void RaiseMax(string c, string s, long n)
        {
            long? cur = ReadLong(MaxKey(c, s));
            // Only ever raises the mirror value, never lowers it.
            if (!cur.HasValue || n > cur.Value)
                _d.Set(MaxKey(c, s), n.ToString(CultureInfo.InvariantCulture));
        }

        public long? Peek(SfAllocRequest r)
        {
            long step = r.Step <= 0 ? 1 : r.Step;
            long cand = Candidate(r);
            for (int probe = 0; probe < MaxProbe; probe++)
            {
                // Returns the first candidate with no claim but does not reserve it.
                if (!_d.TryGet(ClaimKey(r.Counter, r.Scope, cand), out _)) return cand;
                cand += step;
            }
            // After MaxProbe claimed candidates, the returned value is one step past the last one
            // and has not been checked.
            return cand; // pathological; caller re-checks on allocate anyway
        }

        public bool IsUsed(string c, string s, long n)
        {
            return _d.TryGet(ClaimKey(c, s, n), out _);
        }

        public void Release(string c, string s, long n)
        {
            // Releasing below the current low-water lowers it: with low-water 8, releasing 3 sets
            // it to 3, while releasing 9 leaves it at 8.
            _d.Remove(ClaimKey(c, s, n));
            long? low = ReadLong(LowKey(c, s));
            if (!low.HasValue || n < low.Value)
                _d.Set(LowKey(c, s), n.ToString(CultureInfo.InvariantCulture));
        }

        public bool Register(string c, string s, long n, string label, string user)
        {
            // Returns false if the number was already claimed, but the max is raised in either
            // case.
            bool added = _d.TryAdd(ClaimKey(c, s, n), Stamp(user, label));
            RaiseMax(c, s, n);
            return added;
        }

        /// <summary>
        /// Comes only from the mirror entry, never from scanning claims.
        /// </summary>
        public long? Max(string c, string s) { return ReadLong(MaxKey(c, s)); }

        /// <summary>
        /// Lists the mirror max items; claim counts are not reported (-1) and
        /// can be read on demand via <see cref="UsedNumbers"/>.
        /// </summary>
        public List<SfCounterInfo> List()
        {
            var result = new List<SfCounterInfo>();
            foreach (var kv in _d.Find("m|"))
            {
                if (!kv.Key.StartsWith("m|", StringComparison.Ordinal)) continue;
                // Strips "m|" and splits on |; keys without exactly two parts or with an
                // unparseable value are skipped.
                string[] p = kv.Key.Substring(2).Split('|');
                long max;
                if (p.Length == 2 && long.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out max))
                    result.Add(new SfCounterInfo { Counter = Unesc(p[0]), Scope = Unesc(p[1]), Max = max, Count = -1 });
            }
            return result.OrderBy(x => x.Counter).ThenBy(x => x.Scope).ToList();
        }

        public List<long> UsedNumbers(string c, string s)
        {
            string prefix = "n|" + Base(c, s);
            return _d.Find(prefix)
                .Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(kv =>
                {
                    long n;
                    // Parses the 12-digit suffix; long.MinValue marks an unparseable key and is
                    // filtered out next.
                    return long.TryParse(kv.Key.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : long.MinValue;
                })
                .Where(n => n != long.MinValue)
                .OrderBy(n => n)
                .ToList();
        }
    }
}
