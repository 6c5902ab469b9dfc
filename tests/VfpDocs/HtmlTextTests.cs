/*
 * Checks that HtmlText.EscapeStrayLessThan escapes each "<" that does not begin markup and counts
 * the escapes, and that TopicReader.Read still exposes example code with the original "<".
 */
using VfpDocs;
using Xunit;

namespace Tests.VfpDocs;

public class HtmlTextTests
{
    /// <summary>
    /// The cases show that doctype, comment, processing instruction, a tag with attributes and a
    /// self-closing tag stay untouched. "&lt;" before a space, "=", "&gt;", a digit or the end of
    /// input is escaped, and so is the "&lt;b" in "a&lt;b".
    /// </summary>
    [Theory]
    [InlineData("<p>IF a<b THEN</p>", "<p>IF a&lt;b THEN</p>", 1)]
    [InlineData("x <> y and x <= y", "x &lt;> y and x &lt;= y", 2)]
    [InlineData("<!DOCTYPE html><!-- c --><?xml x?><a href=\"/h.htm\">t</a><br/>", "<!DOCTYPE html><!-- c --><?xml x?><a href=\"/h.htm\">t</a><br/>", 0)]
    [InlineData("a < b", "a &lt; b", 1)]
    [InlineData("ends with <", "ends with &lt;", 1)]
    [InlineData("<pre>? 1<2</pre>", "<pre>? 1&lt;2</pre>", 1)]
    [InlineData("", "", 0)]
    public void EscapesEveryLessThanThatOpensNoMarkup(string html, string expected, int count)
    {
        int n;
        Assert.Equal(expected, HtmlText.EscapeStrayLessThan(html, out n));
        Assert.Equal(count, n);
    }

    [Fact]
    public void ComparisonInATopicComesThroughTheReaderIntact()
    {
        string html = "<html><head><title>ABS( ) Function</title></head><body><div id=\"mainBody\">"
            + "<p>Returns the absolute value.</p><pre>IF a<b\n  ? ABS(a)\nENDIF</pre></div></body></html>";

        // The topic counts one escape, yet the example code still reads "IF a<b". The escaping
        // therefore does not show up in the extracted example text.
        Topic t = TopicReader.Read("abs.htm", html);

        Assert.Equal(1, t.StrayLessThan);
        Assert.Contains(t.Examples.Select(e => e.Code), c => c.Contains("IF a<b"));
    }
}
