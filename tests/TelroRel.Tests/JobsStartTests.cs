/*
 * Checks the cold start: the login page comes first, and after signing in the start page greets
 * the user with its first tab selected.
 */
namespace TelroRel.Tests;

public class JobsStartTests
{
    [Fact]
    public void J1_J2_J3_ColdStartShowsLoginThenStartPageAfterLogin()
    {
        using var session = new Session();
        string output = session.Run(Session.Login);
        Assert.Contains("== Anmelden ==", output);
        string start = Session.After(output, "tap Anmelden");
        Assert.Contains("Hallo Anna Berger!", start);
        Assert.Contains("Tabs: ▶Übersicht", start);
    }
}
