/*
 * Boots the game against local HTTP servers and checks the bootstrap download. A valid JSON answer
 * is kept in DaldarelGlobal.bootCfg and announced as a CHECKRES_EVENT success notice. A 404 and a
 * non-JSON page are each requested once and logged, ending in a failure notice.
 */
using System.IO;
using System.Linq;
using daldarel;
using daldarel.Service;
using Xunit;

public class StartTests : World
{
    [Fact]
    public void BootstrapIsFetchedKeptAndNotified()
    {
        using var server = new Server(req => Server.Text("{\"cdn\":\"http://cdn/\"}"));
        Boot(server.url + "bootstrap.json");
        Until(() => notices.Count > 0);

        Assert.Equal(new object[] { GameLuaMain.NotifyType.CHECKRES_EVENT, "BOOTSTRAP_UPDATE_SUC" }, notices[0]);
        Assert.Equal("http://cdn/", (string)DaldarelGlobal.bootCfg.data["cdn"]);
        // The bootstrap URL is requested with a timestamp query.
        Assert.StartsWith("/bootstrap.json?timestamp=", server.requests.Single().path);
    }

    [Fact]
    public void EachUrlIsTriedInTurnBeforeFailing()
    {
        using var notJson = new Server(req => Server.Text("<html>maintenance</html>", "text/html"));
        using var missing = new Server(req => Server.Text("gone", "text/plain", 404));
        Boot(missing.url + "a.json", notJson.url + "b.json");
        Until(() => notices.Count > 0);

        Assert.Equal("BOOTSTRAP_UPDATE_FAIL", notices[0][1]);
        Assert.Single(missing.requests);
        Assert.Single(notJson.requests);
        string log = LogTests.Read();
        Assert.Contains("Failed to get " + missing.url + "a.json", log);
        Assert.Contains("Parse bootstrap string failed", log);
    }
}
