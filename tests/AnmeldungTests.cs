using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Xunit;

public class AnmeldungTests : SeitenTest
{
    [Fact]
    public async Task StartZeigtSucheUndAnmelden()
    {
        await NeueSeite();
        Assert.True(await Ui(() => Element<Button>("ButtonLogin").Visibility == Visibility.Visible
            && Element<TextBox>("Suche").Visibility == Visibility.Visible
            && Element<Button>("AddAnzeige").Visibility == Visibility.Collapsed));
    }

    [Fact]
    public async Task OhneKontoWirdErneutGefragtDannAngemeldet()
    {
        // The ad is put on the service directly, so the grid can be checked to hold other users'
        // ads once the sign-in finally succeeds.
        string id = await Einstellen(new ZUMOAPPNAME.DataModel.Anzeige { Titel = "Lampe", UserID = "Facebook:bernd" });
        // With no stored credential and an empty account, the service answers the first sign-in
        // with 401, because an empty body is refused.
        File.Delete(Vault);
        Konto("");
        await NeueSeite();
        await Klick("ButtonLogin");
        // The account is set before the "Login Required" dialog closes, so the next attempt the
        // app makes signs anna in. The dialog has no title, which gives the leading "|".
        Assert.Equal("|You must log in. Login Required", await Dialog(() => Konto("anna")));
        Assert.Equal("|You are now logged in - Facebook:anna", await Dialog());
        await Warten(() => Element<Button>("ButtonLogin").Visibility == Visibility.Collapsed
            && Element<CheckBox>("Checkbox_EigeneAnzeigen").Visibility == Visibility.Visible
            && Element<Button>("AddAnzeige").Visibility == Visibility.Visible);
        Assert.Contains(await Ui(Grid), a => a.Id == id && a.Titel == "Lampe");
    }

    [Fact]
    public async Task GespeicherteAnmeldungWirdGenutzt()
    {
        await Anmelden("anna");
        // A fresh sign-in would now be refused, so the welcome for anna can only come from what
        // the earlier sign-in left in the vault file.
        Konto("");
        await NeueSeite();
        await Klick("ButtonLogin");
        Assert.Equal("|You are now logged in - Facebook:anna", await Dialog());
    }

    [Fact]
    public async Task AbgelehnteAnmeldungWirdEntferntUndErneuert()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Vault));
        // The stored entry is resource, user name and password, in the order the vault reads it.
        // Its token was never handed out, so the middleware answers 401, and the test expects the
        // app to drop the entry and sign in afresh.
        File.WriteAllText(Vault, "[[\"Facebook\",\"Facebook:anna\",\"abgelaufen\"]]");
        Konto("anna");
        await NeueSeite();
        await Klick("ButtonLogin");
        Assert.Equal("|You are now logged in - Facebook:anna", await Dialog());
        Assert.DoesNotContain("abgelaufen", File.ReadAllText(Vault));
    }

    [Fact]
    public async Task DienstfehlerBeimLadenWirdGemeldet()
    {
        File.Delete(Vault);
        Konto("anna");
        await NeueSeite();
        await Klick("ButtonLogin");
        // The token is swapped for one the service does not know before the login dialog closes,
        // so the following load is refused with 401.
        await Dialog(() => mykleinanzeigeapp.App.MobileService.CurrentUser.MobileServiceAuthenticationToken = "unbekannt");
        Assert.StartsWith("Error loading items|", await Dialog());
    }
}
