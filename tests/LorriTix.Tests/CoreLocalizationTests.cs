/*
 * Checks the shared text lookup L: after the LorriTix add-in's embedded table is registered,
 * including a repeated and a missing registration, keys resolve and format their arguments, text
 * that is no key comes back unchanged, and F formats numbers in the thread's UI culture.
 */
using System.Globalization;
using System.Reflection;
using System.Threading;
using Sofa.Core.Localization;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>The merged text table every module reads through L.</summary>
    public class CoreLocalizationTests
    {
        [Fact]
        public void Register_merges_the_addin_table_and_unknown_text_passes_through()
        {
            var asm = Assembly.Load("LorriTix");
            L.Register(asm, "LorriTix.i18n");
            L.Register(asm, "LorriTix.i18n");            // again: harmless
            L.Register(asm, "LorriTix.i18n.NoSuchTable"); // missing: silent

            Assert.True(L.Has("Common.UnexpectedError"));
            Assert.Equal("Vault: Main", L.F("Pdm.VaultLine", "Main"));
            // Template titles go through T as menu captions and must come back unchanged.
            Assert.False(L.Has("Drawing {Project}"));
            Assert.Equal("Drawing {Project}", L.T("Drawing {Project}"));
        }

        [Fact]
        public void F_formats_in_the_ui_culture()
        {
            // The UI culture is saved and restored in finally, so a failing assertion cannot leave
            // tr-TR on this thread for later tests.
            var before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("tr-TR");
                Assert.True(L.IsTurkish);
                // tr-TR writes a comma as its decimal separator, so 1.5 under {0:0.0} becomes
                // "1,5" while 7 prints as it is.
                Assert.Equal("1,5 / 7", L.F("{0:0.0} / {1}", 1.5, 7));
            }
            finally { Thread.CurrentThread.CurrentUICulture = before; }
        }
    }
}
