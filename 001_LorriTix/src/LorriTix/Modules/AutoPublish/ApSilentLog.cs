using System;
using Sofa.Core.Logging;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Sessiz (arayüzsüz) çalıştırmalar için günlük: satırlar yalnız uygulama günlüğüne yazılır,
    /// ilerleme yok sayılır ve çalıştırma iptal edilemez.
    /// </summary>
    internal sealed class ApSilentLog : IApLog
    {
        /// <summary>
        /// Errors go to the error log and every other level to the info log, so only Error lines
        /// stand out there.
        /// </summary>
        public void Write(ApLogLevel level, string item, string message)
        {
            var text = "AutoPublish [" + level + "] " + item + " — " + message;
            if (level == ApLogLevel.Error)
                Log.Error(text);
            else
                Log.Info(text);
        }

        /// <summary>
        /// There is no window to update, so progress reports are dropped.
        /// </summary>
        public void Progress(int done, int total, string current) { }
        /// <summary>
        /// Always false, so a silent run always goes through all of its items.
        /// </summary>
        public bool IsCancelled { get { return false; } }
    }
}
