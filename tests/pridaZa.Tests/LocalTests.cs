using Xunit;

namespace garteBex.Tests
{
    // Every label of the program gets its text through Local.LK from the English resources.
    public class LocalTests
    {
        [Fact]
        public void LK_GivesEnglishTextAndMarksUnknownKeys()
        {
            Assert.Equal("Back", Local.LK("AppBarBack"));
            Assert.Equal("Help", Local.LK("HelpHeader"));
            Assert.Equal("NoSuchKey=?????", Local.LK("NoSuchKey"));
        }
    }
}
