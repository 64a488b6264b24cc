/*
 * Preview serial store that never reserves or records a number. Allocate echoes the counter and
 * scope and returns only a bracketed label, Peek and Max return null, IsUsed is always false,
 * Register refuses and Release does nothing.
 */
using System.Collections.Generic;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>Ön izlemede PDM Serial Number Manager'a dokunmaz; geleceği bilmez → yer tutucu etiket.</summary>
    internal sealed class SfPreviewSerial : ISfCounterStore
    {
        public string Describe() { return "preview-serial"; }
        public bool CanRelease { get { return true; } }
        public bool CanRegister { get { return false; } }
        public void EnsureReady() { }
        public SfAllocated Allocate(SfAllocRequest r)
        { return new SfAllocated { Counter = r.Counter, Scope = r.Scope, Text = "[" + r.PdmSerialName + "]" }; }
        public long? Peek(SfAllocRequest r) { return null; }
        public bool IsUsed(string counter, string scope, long n) { return false; }
        public void Release(string counter, string scope, long n) { }
        public bool Register(string counter, string scope, long n, string label, string user) { return false; }
        public long? Max(string counter, string scope) { return null; }
        public List<SfCounterInfo> List() { return new List<SfCounterInfo>(); }
    }
}
