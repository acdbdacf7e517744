/*
 * Builds servers with CreateServer, puts them in the static server list and checks that each
 * lookup returns the same instance.
 */
using Xunit;

namespace garteBex.Tests
{
    // The Add server dialog: a server made from an address and a name, then found again.
    public class ServersListTests
    {
        [Fact]
        public void CreateServer_BuildsItsAddressesAndID()
        {
            ServerInfo si = ServersList.CreateServer("https://school.example/", "My school");

            Assert.Equal("https://school.example/api/", si.serverURL);
            Assert.Equal("https://school.example", si.serverAddress);
            Assert.Equal("https://school.example/pridaza/", si.serverGraphics);
            // The ID joins the API address and the name with every non-alphanumeric character
            // removed.
            Assert.Equal("httpsschoolexampleapiMyschool", si.serverID);
        }

        [Fact]
        public void GetServerBy_FindsByUrlIdAndLanguage()
        {
            ServerInfo pl = ServersList.CreateServer("https://pl.example/", "PL");
            pl.serverLang = "pl";
            ServerInfo en = ServersList.CreateServer("https://en.example/", "EN");
            en.serverLang = "en-us";
            // The server list is static and shared, so it is cleared first to make the lookups see
            // only these two servers.
            ServersList.servers.Clear();
            ServersList.servers.Add(pl);
            ServersList.servers.Add(en);

            Assert.Same(en, ServersList.GetServerByUrl("https://en.example/api/"));
            // Running CreateServerID on the API address plus the name gives the same ID that
            // CreateServer stored.
            Assert.Same(pl, ServersList.GetServerById(ServersList.CreateServerID("https://pl.example/api/PL")));
            Assert.Same(en, ServersList.GetServerByLocale("en-us"));
            Assert.Null(ServersList.GetServerById("missing"));
            // Lookups with no match return null rather than throwing.
            Assert.Null(ServersList.GetServerByLocale("de"));
        }
    }
}
