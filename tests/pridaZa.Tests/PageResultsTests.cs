using Xunit;

namespace garteBex.Tests
{
    // A page's score, a fraction as the server and the lesson player send it, shown as a whole
    // percent on the results bar and its label.
    public class PageResultsTests
    {
        [Theory]
        [InlineData("0.57", "57")]
        [InlineData("0.857", "85")]
        [InlineData("", "0")]
        public void Result_IsTheTruncatedPercent(string score, string percent)
        {
            PageResults page = new PageResults { score = score };

            Assert.Equal(percent, page.Result);
            Assert.Equal(percent + " %", page.ResultText);
        }
    }
}
