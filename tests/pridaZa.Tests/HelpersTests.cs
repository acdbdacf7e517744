/*
 * Checks the display and input helpers against fixed inputs: address acceptance, the two time
 * formats, megabyte sizes and HTML stripping. Each expected string documents the exact output
 * shape the lists and dialogs depend on.
 */
using System;
using System.Globalization;
using Xunit;

namespace garteBex.Tests
{
    // What the lists and dialogs show, and the address check of the Add server dialog.
    public class HelpersTests
    {
        [Theory]
        [InlineData("https://school.example/", true)]
        [InlineData("  http://school.example  ", true)]
        [InlineData("ftp://school.example/", false)]
        [InlineData("school.example", false)]
        public void TryGetUri_AcceptsOnlyAbsoluteHttpAddresses(string address, bool accepted)
        {
            // Surrounding spaces are accepted, but an address must be absolute and use http or
            // https.
            Assert.Equal(accepted, Helpers.TryGetUri(address, out Uri uri));
        }

        [Fact]
        public void FormatTime_ShowsHoursAndMinutesOnlyWhenThereAreAny()
        {
            Assert.Equal("1:02:03", Helpers.FormatTime(TimeSpan.FromSeconds(3723)));
            Assert.Equal("01:05", Helpers.FormatTime(TimeSpan.FromSeconds(65)));
            // Zero hours and zero minutes are left out, so five seconds shows as just "05".
            Assert.Equal("05", Helpers.FormatTime(TimeSpan.FromSeconds(5)));
            // The second argument forces the hours field even when it is zero.
            Assert.Equal("0:00:05", Helpers.FormatTime(TimeSpan.FromSeconds(5), true));
        }

        [Fact]
        public void FormatMediaTime_ShowsMinutesOfTheHourAfterHours()
        {
            Assert.Equal("01:02:03", Helpers.FormatMediaTime(TimeSpan.FromSeconds(3723)));
            // With the flag, the hour folds into minutes (1 h 2 min gives 62), and 450 ms shows as
            // hundredths, ".45".
            Assert.Equal("62:03.45", Helpers.FormatMediaTime(new TimeSpan(0, 1, 2, 3, 450), true));
        }

        [Fact]
        public void FormatFileSize_GivesDecimalMegabytes()
        {
            // Sets the current thread's culture so the decimal separator is a point.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // 1500000 bytes divided by 1000000 gives 1.50 MB, shown to two places.
            Assert.Equal("1.50 MB", Helpers.FormatFileSize("1500000"));
            // Text that is not a number gives zero megabytes, while an empty string gives an empty
            // result.
            Assert.Equal("0.00 MB", Helpers.FormatFileSize("unknown"));
            Assert.Equal("", Helpers.FormatFileSize(""));
        }

        [Fact]
        public void StripHTML_DropsTagsAndKnownEntities()
        {
            Assert.Equal("one\ntwo", Helpers.StripHTML("one<br/>two"));
            // The &nbsp; and the space after it come out as a single space.
            Assert.Equal("\"Bold\" żółw", Helpers.StripHTML("<p>&quot;<b>Bold</b>&quot;&nbsp; ż&oacute;łw</p>"));
        }
    }
}
