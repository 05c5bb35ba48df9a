
/*
 * Runs the client with start switches and checks the printed screen: a too-short autologin name
 * keeps the login form, and the create-screen switch shows the account form.
 */
namespace Zenratro.Tests;

// The client starts through the host loop and shows its login screen (issue 8 jobs).
public class ClientStartTests : ClientTest
{
    [Fact]
    public void Autologin_WithTooShortAName_StaysOnTheLoginFormWithTheClientsMessage()
    {
        // The condition never holds, so the run ends only when the client quits or after 5
        // seconds; QuitRequested then tells which of the two ended it.
        var tree = ClientRun.Until(_ => false, 5, "--name=ab", "--password=x", "--autologin", "--quit-after=1");
        var screen = ClientRun.Screen(tree);
        Assert.True(tree.QuitRequested);
        Assert.Contains("\"Zaloguj\"", screen);
        Assert.Contains("Wpisz adres e-mail (albo nazwę starej postaci).", screen);
    }

    [Fact]
    public void CreateScreenSwitch_ShowsTheAccountCreationForm()
    {
        var tree = ClientRun.Until(_ => false, 5, "--create-screen", "--quit-after=1");
        var screen = ClientRun.Screen(tree);
        Assert.Contains("\"Powtórz hasło\"", screen);
        Assert.Contains("\"Załóż konto\"", screen);
    }
}
