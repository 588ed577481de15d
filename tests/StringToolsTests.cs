/*
 * Tests the StringTools escaping and HTML-stripping helpers on mixed input, including null.
 */
using Xunit;

namespace NorraVel.Tests
{
    public class StringToolsTests
    {
        [Fact]
        public void JsonEscapingDoublesBackslashesFirstAndFoldsLineEnds()
        {
            // The input's literal backslash-n becomes an escaped backslash followed by n, so it
            // stays distinct from a real newline. Each of \r\n, \n\r and a lone \r becomes a
            // single \n.
            Assert.Equal("a\\\\n\\nb\\nc\\nd\\te \\\"q\\\"", StringTools.EscapeJsonString("a\\n\r\nb\n\rc\rd\te \"q\""));
            Assert.Equal("x\\ty", "x\ty".ToEscapedJsonString());
            Assert.Null(StringTools.EscapeJsonString(null));
        }

        [Fact]
        public void JavascriptEscapingDoublesBackslashesFirstAndEscapesBothQuotes()
        {
            // \r\n folds to one \n, and the backslash is doubled before the quote after it is
            // escaped.
            Assert.Equal("it\\'s \\\"a\\\"\\n\\\\\\\"", StringTools.EscapeJavscriptObjectString("it's \"a\"\r\n\\\""));
        }

        [Fact]
        public void StripHtmlRemovesEachTagAndMakesNullEmpty()
        {
            // Tags with attributes are removed whole, and their text is kept.
            Assert.Equal("bold and plain", StringTools.StripHTML("<b class=\"x\">bold</b> and <i>plain</i>"));
            Assert.Equal("", StringTools.StripHTML(null));
        }
    }
}
