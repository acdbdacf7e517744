/*
 * Checks that JWT.AddCredentials puts the token, the app version and the installation ID on a
 * client's default headers.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace garteBex.Tests
{
    // Every request to the server carries the token, the program's version and the installation's ID.
    public class JWTTests
    {
        [Fact]
        public void AddCredentials_SendsTokenVersionAndInstallationID()
        {
            // JWT.token is static, so this value is shared with anything else that reads it.
            JWT.token = "abc";
            HttpClient client = new HttpClient();

            JWT.AddCredentials(ref client);

            Assert.Equal("JWT abc", client.DefaultRequestHeaders.GetValues("Authorization").Single());
            Assert.Equal(Analitycs.GetAppVersion(true), client.DefaultRequestHeaders.GetValues("mVersion").Single());
            string id = client.DefaultRequestHeaders.GetValues("mGUID").Single();
            Assert.Equal(AppPrivateData.appPrivateData.AppID, id);
            // The installation ID sent must also parse as a GUID.
            Assert.True(Guid.TryParse(id, out Guid guid));
        }
    }
}
