/*
 * Works out the next number on a start+k*step grid and provides two counter stores built on that
 * rule. SfCounterMath has two modes: MaxPlusOne takes the highest used number plus one step, and
 * the other mode takes the lowest unused grid number. SfMemoryCounterStore keeps one set of used
 * numbers per counter and scope, all behind one lock. SfPreviewCounterStore wraps another store:
 * it reads that store's max and used numbers, but it records its own allocations only in a private
 * memory store.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// Pure counter arithmetic shared by every store, so in memory, in the DW
    /// and in preview the xtSERIALIZE MaxPlusOne and the legacy "next free"
    /// modes behave identically.
    /// </summary>
    internal static class SfCounterMath
    {
        public static bool IsAligned(long n, long start, long step)
        {
            // A step of zero or less counts as 1, which avoids a modulo by zero. Example with
            // start 10 and step 5: 20 is aligned because (20-10)%5 is 0, while 22 and 5 are not.
            return n >= start && (n - start) % (step <= 0 ? 1 : step) == 0;
        }

        /// <summary>First free number on the start+k*step grid, ignoring history (max).</summary>
        public static long NextFree(ICollection<long> used, long start, long step)
        {
            // Example with used {1,3} and start 1: step 1 gives 2, and step 2 moves from 1 to 3 to
            // 5, so it gives 5.
            if (step <= 0) step = 1;
            long n = start;
            while (used.Contains(n)) n += step;
            return n;
        }

        /// <summary>xtSERIALIZE rule: start when empty, otherwise max+step.</summary>
        public static long NextMax(long? max, long start, long step)
        {
            if (step <= 0) step = 1;
            // A max below start restarts at start. Examples with start 10 and step 2: a null max
            // gives 10, a max of 7 gives 10, and a max of 12 gives 14.
            return (!max.HasValue || max.Value < start) ? start : max.Value + step;
        }

        public static long Next(ICollection<long> used, SfAllocRequest r)
        {
            // used.Max() is called only when the set is non-empty, because Max throws on an empty
            // sequence.
            return r.Mode == SfAllocMode.MaxPlusOne
                ? NextMax(used.Count == 0 ? (long?)null : used.Max(), r.Start, r.Step)
                : NextFree(used, r.Start, r.Step);
        }
    }

    /// <summary>In-memory counter store.</summary>
    internal sealed class SfMemoryCounterStore : ISfCounterStore
    {
        /// <summary>
        /// One lock guards the dictionary and every set inside it, so each public method takes it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Dictionary<string, HashSet<long>> _used =
            new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);

        private static string Key(string c, string s) { return c + "\u0001" + s; }

        public string Describe() { return "memory"; }
        public bool CanRelease { get { return true; } }
        public bool CanRegister { get { return true; } }
        public void EnsureReady() { }

        /// <summary>
        /// Creates an empty set on first access, so read-only calls such as IsUsed or Max also add
        /// entries; List skips these empty sets. Callers must already hold _sync.
        /// </summary>
        private HashSet<long> Set(string c, string s)
        {
            if (!_used.TryGetValue(Key(c, s), out HashSet<long> set))
                _used[Key(c, s)] = set = new HashSet<long>();
            return set;
        }

        public SfAllocated Allocate(SfAllocRequest r)
        {
            lock (_sync)
            {
                // Computing and adding the number under the same lock means two concurrent callers
                // cannot get the same number.
                var set = Set(r.Counter, r.Scope);
                long n = SfCounterMath.Next(set, r);
                set.Add(n);
                return new SfAllocated { Counter = r.Counter, Scope = r.Scope, Number = n, Releasable = true };
            }
        }

        public long? Peek(SfAllocRequest r)
        {
            // Runs the same calculation as Allocate but adds nothing, so the number is not
            // reserved.
            lock (_sync) return SfCounterMath.Next(Set(r.Counter, r.Scope), r);
        }

        public bool IsUsed(string c, string s, long n)
        { lock (_sync) return Set(c, s).Contains(n); }

        public void Release(string c, string s, long n)
        { lock (_sync) Set(c, s).Remove(n); }

        /// <summary>
        /// Returns false when the number is already present; label and user are not stored.
        /// </summary>
        public bool Register(string c, string s, long n, string label, string user)
        { lock (_sync) return Set(c, s).Add(n); }

        public long? Max(string c, string s)
        { lock (_sync) { var set = Set(c, s); return set.Count == 0 ? (long?)null : set.Max(); } }

        public List<SfCounterInfo> List()
        {
            lock (_sync)
                return _used.Where(kv => kv.Value.Count > 0)
                    .Select(kv =>
                    {
                        // Splitting on the separator gives counter and scope, which are then
                        // sorted by counter and then by scope.
                        string[] p = kv.Key.Split('\u0001');
                        return new SfCounterInfo
                        {
                            Counter = p[0], Scope = p[1],
                            Max = kv.Value.Max(), Count = kv.Value.Count
                        };
                    })
                    .OrderBy(x => x.Counter).ThenBy(x => x.Scope).ToList();
        }
    }

    /// <summary>
    /// Local-only wrapper of the configured store: reads the shared state (DW)
    /// but NEVER writes to it, for the Dashboard preview button. Allocations go
    /// to an in-memory layer so a preview can never misfire on a busy number.
    /// </summary>
    internal sealed class SfPreviewCounterStore : ISfCounterStore
    {
        /// <summary>
        /// May be null; Describe then shows "-" and the reads behave as if the store were empty.
        /// </summary>
        private readonly ISfCounterStore _inner;
        private readonly SfMemoryCounterStore _local = new SfMemoryCounterStore();

        public SfPreviewCounterStore(ISfCounterStore inner) { _inner = inner; }

        public string Describe() { return "preview(" + (_inner?.Describe() ?? "-") + ")"; }
        public bool CanRelease { get { return true; } }
        public bool CanRegister { get { return true; } }
        public void EnsureReady() { }

        public SfAllocated Allocate(SfAllocRequest r)
        {
            long n;
            if (r.Mode == SfAllocMode.MaxPlusOne)
            {
                // Takes the larger of the two maxes, or whichever one exists. Example: inner max
                // 41, local max 43 and step 1 give 44.
                long? innerMax = _inner?.Max(r.Counter, r.Scope);
                long? localMax = _local.Max(r.Counter, r.Scope);
                n = SfCounterMath.NextMax(
                    innerMax.HasValue && localMax.HasValue
                        ? Math.Max(innerMax.Value, localMax.Value)
                        : innerMax ?? localMax,
                    r.Start, r.Step);
            }
            else
            {
                // Starts at the inner store's peek and skips numbers used either locally or in the
                // inner store. Example: inner peek 5 with 5 and 6 held locally gives 7.
                n = Peek(r) ?? r.Start;
                while (IsUsed(r.Counter, r.Scope, n)) n += r.Step <= 0 ? 1 : r.Step;
            }
            // The allocation is recorded only in the local layer.
            _local.Register(r.Counter, r.Scope, n, r.Label, r.User);
            return new SfAllocated { Counter = r.Counter, Scope = r.Scope, Number = n, Releasable = true };
        }

        public long? Peek(SfAllocRequest r)
        {
            long? inner = null;
            // Any exception from the inner store is swallowed, and the value falls back to
            // r.Start.
            try { inner = _inner?.Peek(r); } catch { }
            return inner ?? r.Start;
        }

        public bool IsUsed(string c, string s, long n)
        {
            if (_local.IsUsed(c, s, n)) return true;
            // A failing inner store counts as "not used".
            try { return _inner != null && _inner.IsUsed(c, s, n); } catch { return false; }
        }

        /// <summary>
        /// Release and Register affect only the local layer, never the inner store.
        /// </summary>
        public void Release(string c, string s, long n) { _local.Release(c, s, n); }
        public bool Register(string c, string s, long n, string label, string user) { return _local.Register(c, s, n, label, user); }

        public long? Max(string c, string s)
        {
            // Reports only the inner store's max; Allocate merges in the local max itself.
            try { return _inner?.Max(c, s); } catch { return null; }
        }

        /// <summary>
        /// Lists only numbers allocated or registered through this preview.
        /// </summary>
        public List<SfCounterInfo> List() { return _local.List(); }
    }
}
