/*
 * Renders templates through TokenTemplate with Resolve as the lookup, covering filters with
 * arguments, default values, doubled braces as literals, the built-in Date token and file-name
 * cleaning.
 */
using System;
using System.Globalization;
using Sofa.Core.Text;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>The template language behind AutoPublish names, SerialForge filters and ProjectHub folders.</summary>
    public class CoreTokenTemplateTests
    {
        /// <summary>
        /// Answers three names; any other name, or Var with an argument other than Rev, gives null.
        /// </summary>
        private static string Resolve(string name, string arg)
        {
            switch (name)
            {
                case "FileName": return "bracket";
                case "Var": return arg == "Rev" ? "b" : null;
                case "Cap": return "7";
                default: return null;
            }
        }

        [Fact]
        public void Tokens_arguments_and_filters()
        {
            // Trace: FileName gives bracket, Var:Rev gives b and upper makes B, Cap gives 7 and
            // pad:4 makes 0007, so the result is bracket_B-0007; spaces around the pipe are
            // ignored.
            Assert.Equal("bracket_B-0007", TokenTemplate.Render("{FileName}_{Var:Rev | upper}-{Cap:No | pad:4}", Resolve));
            // An unresolved token is empty; default supplies a value, pad leaves empty alone.
            Assert.Equal("[][x][]", TokenTemplate.Render("[{Var:Other}][{Var:Other|default:x}][{Nope|pad:3}]", Resolve));
            // Tokens lists the names in order and skips {{x}}, which is a literal brace pair, not
            // a token.
            Assert.Equal(new[] { "FileName", "Var", "Cap" }, TokenTemplate.Tokens("{FileName}_{Var:Rev | upper}{{x}}{Cap}"));
        }

        [Fact]
        public void Date_is_built_in_unless_resolved_and_braces_are_literal()
        {
            string today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // The outer {{ and }} become literal braces around the Date token; Resolve gives null
            // for Date, so the built-in date format applies.
            Assert.Equal("{" + today + "}", TokenTemplate.Render("{{{Date:yyyyMMdd}}}", Resolve));
            // A resolver that answers Date overrides the built-in date.
            Assert.Equal("mine", TokenTemplate.Render("{Date:yyyy}", (n, a) => "mine"));
            Assert.Equal("a_b_c.pdf", TokenTemplate.SafeFileName("a/b:c.pdf"));
        }
    }
}
