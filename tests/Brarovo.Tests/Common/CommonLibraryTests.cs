/*
 * Checks two helpers on fixed inputs: CardUtils.MaskCardTrack must hide a card track's middle
 * behind asterisks and return short or missing tracks as given, and EmailUtils.IsValid must accept
 * a bare or display-name address and reject empty or malformed text.
 */
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Email;
using Xunit;

namespace Brarovo.Tests.Common
{
    public class CardUtilsTests
    {
        [Fact]
        public void MaskCardTrack_HidesTheMiddle()
        {
            Assert.Equal("123****890", CardUtils.MaskCardTrack("1234567890"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("123")]
        public void MaskCardTrack_ShortTracksComeBackUnchanged(string track)
        {
            Assert.Equal(track, CardUtils.MaskCardTrack(track));
        }

        [Theory]
        [InlineData("1234", "1**4")]
        [InlineData("123456", "12**56")]
        [InlineData("12345678901234", "1234******1234")]
        [InlineData("1234567890123456789012345678901234567890", "1234********************************7890")]
        public void MaskCardTrack_MaskSizeIsEvenAndCappedAtEight(string track, string expected)
        {
            Assert.Equal(expected, CardUtils.MaskCardTrack(track));
        }
    }

    public class EmailUtilsTests
    {
        [Fact]
        public void IsValid_AcceptsAPlainAddress()
        {
            Assert.True(EmailUtils.IsValid("user@example.com"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("user@")]
        [InlineData("no-at-sign")]
        public void IsValid_RejectsEmptyAndMalformed(string email)
        {
            Assert.False(EmailUtils.IsValid(email));
        }

        [Fact]
        public void IsValid_AcceptsDisplayNameForm()
        {
            Assert.True(EmailUtils.IsValid("User Name <user@example.com>"));
        }
    }
}
