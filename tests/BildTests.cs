using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Xunit;

public class BildTests : SeitenTest
{
    [Fact]
    public async Task AufgenommenesFotoLiegtImBlobSpeicherUndInDerDetailansicht()
    {
        string k = Kennung();
        await Anmelden("bernd");
        await Klick("AddAnzeige");
        await Eingeben("AnzeigeNeuTitel", "Foto " + k);
        await Klick("Foto aufnehmen");
        await Warten(() => Element<TextBox>("AnzeigeNeuBild").Text == "Foto bzw. Video aufgenommen");
        await Klick("AnzeigeNeuButton");
        await Warten(() => Grid().Any(a => a.Titel == "Foto " + k));
        var anzeige = (await Tabelle()).Single(a => a.Titel == "Foto " + k);
        byte[] bild = await new HttpClient().GetByteArrayAsync(anzeige.ImageUri);
        // Bytes 1 to 3 of every PNG file spell "PNG", so this shows the blob holds the uploaded
        // image.
        Assert.Equal("PNG", Encoding.ASCII.GetString(bild, 1, 3));

        // A new ad without a photo gets none, and editing the photo ad without one keeps its image.
        await Klick("AddAnzeige");
        await Eingeben("AnzeigeNeuTitel", "Ohne " + k);
        await Klick("AnzeigeNeuButton");
        await Warten(() => Grid().Any(a => a.Titel == "Ohne " + k));
        Assert.Null((await Tabelle()).Single(a => a.Titel == "Ohne " + k).ResourceName);
        await AnzeigeKlicken(anzeige.Id);
        await Eingeben("AnzeigeNeuPreis", "5");
        await Klick("AnzeigeNeuButton");
        await Warten(() => !Element<Popup>("StandardPopup").IsOpen);
        // Editing without taking a new photo must leave ImageUri unchanged.
        Assert.Contains(await Tabelle(), a => a.Id == anzeige.Id && a.Preis == "5" && a.ImageUri == anzeige.ImageUri);

        await Anmelden("anna");
        await AnzeigeKlicken(anzeige.Id);
        await Warten(() => Element<Image>("AnzeigenDetailViewBild").Source is BitmapImage b && b.PixelWidth == 640);
    }
}
