using Xunit;

namespace garteBex.Tests
{
    // Remember me: the password is kept encoded in the profile file and read back as typed.
    public class UserPrivateDataTests
    {
        [Fact]
        public void Password_EncodeThenDecode_GivesItBack()
        {
            UserPrivateData.UserProfile.Password = "Hasło 123";

            UserPrivateData.EncodePassword();
            Assert.NotEqual("Hasło 123", UserPrivateData.UserProfile.Password);

            UserPrivateData.DecodePassword();
            Assert.Equal("Hasło 123", UserPrivateData.UserProfile.Password);
        }
    }
}
