using Xunit;

namespace garteBex.Tests
{
    // The update check compares the version part by part with the published one.
    public class AnalitycsTests
    {
        [Fact]
        public void GetAppVersion_HasFourNumbers()
        {
            string[] parts = Analitycs.GetAppVersion(false).Split('.');

            Assert.Equal(4, parts.Length);
            Assert.All(parts, p => int.Parse(p));
        }
    }
}
