/*
 * Plain data carriers for serial allocation: a request built from a scheme, the number or text
 * that came back for it, and per-counter figures holding a maximum and a count.
 */
namespace LorriTix.Modules.SerialForge
{
    internal sealed class SfAllocRequest
    {
        public string Counter = "";
        public string Scope = "";
        public SfAllocMode Mode;
        public long Start = 1, Step = 1;
        public string Label = "";
        public string User = "";
        public string PdmSerialName = "";

        /// <summary>
        /// Copies the scheme's counter, mode, start and serial name. Null scope, label, user or
        /// serial name become empty strings, and a step of zero or less becomes 1, so a scheme with
        /// Step = -5 yields a request with Step = 1.
        /// </summary>
        public static SfAllocRequest For(SfScheme s, string scope, string label, string user) => new SfAllocRequest
        {
            Counter = s.EffectiveCounter, Scope = scope ?? "", Mode = s.Mode,
            Start = s.Start, Step = s.Step <= 0 ? 1 : s.Step,
            Label = label ?? "", User = user ?? "", PdmSerialName = s.PdmSerialName ?? ""
        };
    }

    internal sealed class SfAllocated
    {
        public string Counter = "";
        public string Scope = "";
        public long Number;
        public string Text;
        public bool Releasable;
        /// <summary>
        /// Text wins when it is set. Otherwise the number prints in invariant culture, so 12000
        /// reads "12000" with no group separators.
        /// </summary>
        public override string ToString() => Text ?? Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    internal sealed class SfCounterInfo
    {
        public string Counter { get; set; }
        public string Scope { get; set; }
        public long Max { get; set; }
        public int Count { get; set; }
    }
}
