/*
 * Uses the vault's own named serial-number generator as a counter store, so numbers come from the
 * same sequence the vault itself uses. Allocate asks the generator for the next value and reads
 * the number from its trailing digits. Numbers can never be released or registered. Peek, IsUsed,
 * Max and List report nothing, and Release does nothing. Names lists the generator names available
 * in the vault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Logging;
using Sofa.Core.Text;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// PDM'in KENDİ seri numarası üreteciyle sayacı paylaşma.
    /// </summary>
    internal sealed class SfPdmSerialStore : ISfCounterStore
    {
        private readonly IEdmVault5 _v;
        private readonly int _wnd;

        public SfPdmSerialStore(IEdmVault5 v, int parentWnd) { _v = v; _wnd = parentWnd; }

        public string Describe() { return "pdm-serial"; }
        /// <summary>
        /// Both false, so callers must not expect release or registration to work with this store.
        /// </summary>
        public bool CanRelease { get { return false; } }
        public bool CanRegister { get { return false; } }
        public void EnsureReady() { }

        public SfAllocated Allocate(SfAllocRequest r)
        {
            // A new generator utility is created for each allocation.
            var gen = (IEdmSerNoGen7)((IEdmVault7)_v).CreateUtility(EdmUtility.EdmUtil_SerNoGen);
            // An empty result throws rather than handing out an empty number.
            string text = gen.GenerateSerNo(r.PdmSerialName, _wnd, "", 0, 0, 0, 0);
            if (string.IsNullOrEmpty(text))
                throw new InvalidOperationException("PDM serial number '" + r.PdmSerialName + "' returned empty value");

            long n;
            // Only the trailing digits are parsed: "PRJ-00125" gives 125. Text with no trailing
            // digits, or a digit run too long for a long, leaves Number at 0 while Text still
            // holds the full value.
            long.TryParse(new string(text.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()),
                          NumberStyles.Integer, CultureInfo.InvariantCulture, out n);

            return new SfAllocated
            {
                Counter = r.Counter, Scope = r.Scope, Number = n, Text = text,
                // Sayaç ileri gider, geri alma yok.
                Releasable = false,
            };
        }

        /// <summary>Tüm seri numarası adları.</summary>
        public static List<string> Names(IEdmVault5 v)
        {
            try
            {
                string[] names;
                ((IEdmSerNoGen7)((IEdmVault7)v).CreateUtility(EdmUtility.EdmUtil_SerNoGen))
                    .GetSerialNumberNames(out names);
                // Sorted by current culture, ignoring case; a null array gives an empty list.
                return (names ?? new string[0]).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                Log.Warn("PDM seri numarası adları okunamadı: " + ex.Message);
                // A failure gives an empty list instead of an error, so callers cannot tell it
                // apart from a vault with no generators.
                return new List<string>();
            }
        }

        /// <summary>
        /// Without a peek the next number is unknown until it is actually allocated.
        /// </summary>
        public long? Peek(SfAllocRequest r) { return null; }
        public bool IsUsed(string counter, string scope, long n) { return false; }
        public void Release(string counter, string scope, long n) { }
        public bool Register(string counter, string scope, long n, string label, string user) { return false; }
        public long? Max(string counter, string scope) { return null; }
        public List<SfCounterInfo> List() { return new List<SfCounterInfo>(); }
    }
}
