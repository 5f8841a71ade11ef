/*
 * Checks search, the own-ads filter, creating, editing and deleting ads, and the detail view of
 * other users' ads. Each test drives MainPage controls through SeitenTest. It checks the result
 * both in the grid and in the service's Anzeige table, which Tabelle reads directly. The table is
 * never cleared between tests or runs, so counts are always derived from it rather than fixed.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using ZUMOAPPNAME.DataModel;
using Xunit;

public class AnzeigenTests : SeitenTest
{
    [Fact]
    public async Task SucheFindetTitelUndLeereSucheAlle()
    {
        // The random marker keeps rows left by other tests and earlier runs from matching the
        // search.
        string k = Kennung();
        await Einstellen(new Anzeige { Titel = "Tisch " + k, UserID = "Facebook:bernd" });
        await Einstellen(new Anzeige { Titel = "Stuhl", UserID = "Facebook:carla" });
        await Anmelden("anna");
        await Eingeben("Suche", k);
        // Only the ad whose title holds the marker may remain; "Stuhl" and every older row must be
        // filtered out.
        await Warten(() => Grid().Select(a => a.Titel).SequenceEqual(new[] { "Tisch " + k }));
        await Eingeben("Suche", "");
        // The expected count is read from the service after the search is cleared, so the grid
        // must show every row again.
        int alle = (await Tabelle()).Count;
        await Warten(() => Grid().Count == alle);
    }

    [Fact]
    public async Task EigeneAnzeigenAlleinUndMitSuche()
    {
        string k = Kennung();
        await Einstellen(new Anzeige { Titel = "Buch " + k, UserID = "Facebook:bernd" });
        string buch = await Einstellen(new Anzeige { Titel = "Buch " + k, UserID = "Facebook:dora" });
        await Einstellen(new Anzeige { Titel = "Regal", UserID = "Facebook:dora" });
        await Anmelden("dora");
        // The checkbox is toggled through its automation peer, which raises the same events as a
        // user's click.
        await Ui(() => ((IToggleProvider)new ToggleButtonAutomationPeer(Element<CheckBox>("Checkbox_EigeneAnzeigen")).GetPattern(PatternInterface.Toggle)).Toggle());
        // This count includes dora's ads from earlier runs.
        int eigene = (await Tabelle()).Count(a => a.UserID == "Facebook:dora");
        await Warten(() => Grid().Count == eigene && Grid().All(a => a.UserID == "Facebook:dora"));
        await Eingeben("Suche", k);
        // Filter and search combine: bernd's ad with the same marked title is left out, leaving
        // only dora's.
        await Warten(() => Grid().Select(a => a.Id).SequenceEqual(new[] { buch }));
    }

    [Fact]
    public async Task NeueAnzeigeErstStelltMitTitelEin()
    {
        string k = Kennung();
        await Anmelden("anna");
        await Klick("AddAnzeige");
        // The submit button starts disabled; typing a price does not enable it, but typing a title
        // does.
        Assert.False(await Ui(() => Element<Button>("AnzeigeNeuButton").IsEnabled));
        await Eingeben("AnzeigeNeuPreis", "12 EUR");
        await Eingeben("AnzeigeNeuTitel", "Lampe " + k);
        await Warten(() => Element<Button>("AnzeigeNeuButton").IsEnabled);
        await Klick("AnzeigeNeuButton");
        await Warten(() => Grid().Any(a => a.Titel == "Lampe " + k) && !Element<Popup>("StandardPopup").IsOpen);
        // The stored row must carry the typed price and the signed-in user's id.
        Assert.Contains(await Tabelle(), a => a.Titel == "Lampe " + k && a.Preis == "12 EUR" && a.UserID == "Facebook:anna");
    }

    // An emptied image field also clears the ad's image references.
    [Fact]
    public async Task EigeneAnzeigeAktualisierenOhneBild()
    {
        string id = await Einstellen(new Anzeige { Titel = "Uhr", Preis = "30", Beschreibung = "alt", Bild = "uhr.png",
            ContainerName = "anzeigeimages", ResourceName = "uhr.png", UserID = "Facebook:anna" });
        // The row names a container and a resource, so the service's script has already given it a
        // SAS before the edit.
        Assert.NotNull((await Tabelle()).Single(a => a.Id == id).SasQueryString);
        await Anmelden("anna");
        await AnzeigeKlicken(id);
        // Clicking an own ad fills the form with its fields and relabels the button "Anzeige
        // aktualisieren".
        Assert.Equal("Uhr|30|alt|uhr.png|Anzeige aktualisieren", await Ui(() => string.Join("|",
            new[] { "AnzeigeNeuTitel", "AnzeigeNeuPreis", "AnzeigeNeuBeschreibung", "AnzeigeNeuBild" }.Select(n => Element<TextBox>(n).Text)
            .Append((string)Element<Button>("AnzeigeNeuButton").Content))));
        await Eingeben("AnzeigeNeuPreis", "25");
        await Eingeben("AnzeigeNeuBild", "");
        await Klick("AnzeigeNeuButton");
        await Warten(() => !Element<Popup>("StandardPopup").IsOpen);
        var anzeige = (await Tabelle()).Single(a => a.Id == id);
        Assert.Equal("25", anzeige.Preis);
        Assert.True(anzeige.ContainerName == null && anzeige.ResourceName == null && anzeige.ImageUri == null && anzeige.SasQueryString == null);
        // The grid item shows the new price without the page being reloaded.
        Assert.Equal("25", (await Ui(Grid)).Single(a => a.Id == id).Preis);
    }

    [Fact]
    public async Task EigeneAnzeigeLoeschen()
    {
        string id = await Einstellen(new Anzeige { Titel = "Vase", UserID = "Facebook:anna" });
        await Anmelden("anna");
        await AnzeigeKlicken(id);
        await Klick("AnzeigeNeuButtonLoeschen");
        // The ad must leave the grid and the popup must close; the table is checked afterwards.
        await Warten(() => Grid().All(a => a.Id != id) && !Element<Popup>("StandardPopup").IsOpen);
        Assert.DoesNotContain(await Tabelle(), a => a.Id == id);
    }

    [Fact]
    public async Task FremdeAnzeigeInDerDetailansicht()
    {
        string voll = await Einstellen(new Anzeige { Titel = "Rad", Preis = "5", Beschreibung = "gut", UserID = "Facebook:bernd" });
        string leer = await Einstellen(new Anzeige { UserID = "Facebook:bernd" });
        await Anmelden("anna");
        await AnzeigeKlicken(voll);
        // The price line carries the prefix "Preis:" followed by two spaces.
        Assert.Equal("Rad|Preis:  5|gut", await Detail());
        await AnzeigeKlicken(leer);
        // An ad with no title, price or description shows these fixed placeholder texts instead.
        Assert.Equal("Kein Titel vorhanden...|Kein Preis angegeben...|Keine Beschreibung vorhanden...", await Detail());
        // The detail view lies in the page, not in the popup, so its "Schließen" button is
        // searched there.
        await Klick("Schließen", inSeite: true);
        Assert.Equal(Visibility.Collapsed, await Ui(() => Element<StackPanel>("AnzeigenDetailView").Visibility));
        Assert.False(await Ui(() => Element<Popup>("StandardPopup").IsOpen));
    }

    /// <summary>
    /// Gives "" while the detail view is collapsed, so an assertion cannot pass on the texts of a
    /// hidden view.
    /// </summary>
    private Task<string> Detail() => Ui(() => Element<StackPanel>("AnzeigenDetailView").Visibility == Visibility.Visible
        ? string.Join("|", new[] { "Titel", "Preis", "Beschreibung" }.Select(n => Element<TextBlock>("AnzeigenDetailView" + n).Text)) : "");

    [Fact]
    public async Task SchliessenSchliesstDasPopup()
    {
        await Anmelden("anna");
        await Klick("AddAnzeige");
        // Without inSeite, the "Schließen" button is searched inside the popup's content.
        await Klick("Schließen");
        Assert.False(await Ui(() => Element<Popup>("StandardPopup").IsOpen));
    }
}
