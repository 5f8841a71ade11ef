/*
 * AppFixture starts the app once per test run on its own thread. Every test class that derives
 * from SeitenTest shares that app, its window and the static MobileService client; xUnit runs
 * tests of one collection one after another. SeitenTest performs all UI work on the window's
 * dispatcher through Ui and polls conditions with Warten. Each test first calls NeueSeite or
 * Anmelden, since Element, Klick and Dialog all read the page that these store. Konto and the
 * vault file decide how the next sign-in goes, while Tabelle and Einstellen reach the service
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using mykleinanzeigeapp;
using Uno.UI.Hosting;
using ZUMOAPPNAME.DataModel;
using Xunit;

// The real app in the real host, started once on a thread of its own; each test drives a new MainPage
// through the app's window. dev.sh starts the service and blob storage, and sets DISPLAY.
public class AppFixture
{
    public AppFixture()
    {
        // Run blocks until the app ends, so it runs on a background thread that does not keep the
        // test process alive.
        new Thread(() => UnoPlatformHostBuilder.Create().App(() => new App()).UseX11().Build().Run()) { IsBackground = true }.Start();
        // Waits up to 60000 ms for OnLaunched to show the first MainPage in the window's frame.
        SpinWait.SpinUntil(() => (App.Fenster?.Content as Frame)?.Content is MainPage, 60000);
    }
}

/// <summary>
/// The name links this fixture to [Collection("App")] on SeitenTest, so AppFixture is built once
/// for every derived test class.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

[Collection("App")]
public abstract class SeitenTest
{
    /// <summary>
    /// Calls through this client carry no user token, so the service lets them read and write any
    /// user's rows.
    /// </summary>
    protected static readonly HttpClient Service = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("MOBILE_SERVICE_URL")) };
    protected static readonly string Vault = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mykleinanzeigeapp", "vault.json");
    protected MainPage Seite;

    /// <summary>
    /// UI elements may only be touched on the dispatcher's thread; the work is queued there, and
    /// its result or exception comes back through the task.
    /// </summary>
    protected static Task<T> Ui<T>(Func<T> arbeit)
    {
        var fertig = new TaskCompletionSource<T>();
        App.Fenster.DispatcherQueue.TryEnqueue(() =>
        {
            try { fertig.SetResult(arbeit()); }
            catch (Exception e) { fertig.SetException(e); }
        });
        return fertig.Task;
    }

    protected static Task Ui(Action arbeit) => Ui(() => { arbeit(); return true; });

    protected static async Task Warten(Func<bool> bedingung)
    {
        // Polls up to 100 times, 100 ms apart (about 10 s), then checks once more so that a
        // condition never met fails with "timed out".
        for (int i = 0; i < 100 && !await Ui(bedingung); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(await Ui(bedingung), "timed out");
    }

    /// <summary>
    /// FindName gives null for a name not in the page, and the cast keeps it null, which Klick
    /// relies on to fall back to the content.
    /// </summary>
    protected T Element<T>(string name) => (T)Seite.FindName(name);

    protected async Task NeueSeite()
    {
        // Navigating creates a new MainPage each time; waiting for XamlRoot ensures it is in the
        // visual tree before Dialog searches its popups.
        await Ui(() => ((Frame)App.Fenster.Content).Navigate(typeof(MainPage)));
        Seite = await Ui(() => (MainPage)((Frame)App.Fenster.Content).Content);
        await Warten(() => Seite.XamlRoot != null);
    }

    // A button by its name, or by its content where it has none: in the popup, or in the page.
    protected Task Klick(string name, bool inSeite = false) => Ui(() =>
    {
        // Buttons without a name are matched by their content; First throws when no button has
        // that content.
        var knopf = Element<Button>(name) ?? Alle<Button>(inSeite ? Seite : Element<Popup>("StandardPopup").Child).First(b => (string)b.Content == name);
        // Invoking through the automation peer raises Click as a user's press would.
        Aufrufen(new ButtonAutomationPeer(knopf));
    });

    private static void Aufrufen(AutomationPeer peer) => ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();

    protected async Task AnzeigeKlicken(string id)
    {
        var grid = await Ui(() => Element<GridView>("AnzeigenGrid"));
        var anzeige = await Ui(() => Grid().Single(a => a.Id == id));
        // An item's container exists only once the GridView has realized it, hence scrolling to it
        // and waiting before its peer is invoked.
        await Ui(() => grid.ScrollIntoView(anzeige));
        await Warten(() => grid.ContainerFromItem(anzeige) != null);
        await Ui(() => Aufrufen(FrameworkElementAutomationPeer.CreatePeerForElement((UIElement)grid.ContainerFromItem(anzeige))));
    }

    private static IEnumerable<T> Alle<T>(DependencyObject wurzel)
    {
        // Walks the visual tree depth-first, yielding each element before its descendants.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(wurzel); i++)
        {
            var kind = VisualTreeHelper.GetChild(wurzel, i);
            if (kind is T treffer) yield return treffer;
            foreach (var weiter in Alle<T>(kind)) yield return weiter;
        }
    }

    // The text of the open message dialog, which is then closed (after vorher, where given).
    protected async Task<string> Dialog(Action vorher = null)
    {
        ContentDialog dialog = null;
        // The app's message dialog appears as a ContentDialog among the open popups of the page's
        // XamlRoot.
        await Warten(() => (dialog = VisualTreeHelper.GetOpenPopupsForXamlRoot(Seite.XamlRoot).Select(p => p.Child).OfType<ContentDialog>().FirstOrDefault()) != null);
        // Runs while the dialog is still open, so whatever it sets is in place when the app
        // continues after the dialog closes.
        vorher?.Invoke();
        string text = await Ui(() => { dialog.Hide(); return dialog.Title + "|" + dialog.Content; });
        // Waits until the dialog's popup is gone, so a following Dialog call cannot find the same
        // dialog again.
        await Warten(() => VisualTreeHelper.GetOpenPopupsForXamlRoot(Seite.XamlRoot).All(p => p.Child != dialog));
        return text;
    }

    /// <summary>
    /// Eight hex characters from a new Guid, enough to tell this test's rows apart from all others.
    /// </summary>
    protected static string Kennung() => Guid.NewGuid().ToString("N").Substring(0, 8);

    protected Task Eingeben(string name, string text) => Ui(() => Element<TextBox>(name).Text = text);

    protected static void Konto(string account) => Environment.SetEnvironmentVariable("MOBILE_SERVICE_ACCOUNT", account);

    // A new page on which the account signs in afresh; the grid then holds the loaded ads.
    protected async Task Anmelden(string account)
    {
        // With the vault file gone, the app has no stored credential and must sign in afresh.
        File.Delete(Vault);
        Konto(account);
        await NeueSeite();
        await Klick("ButtonLogin");
        Assert.Equal("|You are now logged in - Facebook:" + account, await Dialog());
        await Warten(() => Element<Button>("AddAnzeige").Visibility == Visibility.Visible);
    }

    /// <summary>
    /// A copy of the items the grid is bound to; it must be called on the UI thread, as through Ui
    /// or Warten.
    /// </summary>
    protected List<Anzeige> Grid() => ((IEnumerable<Anzeige>)Element<GridView>("AnzeigenGrid").ItemsSource).ToList();

    /// <summary>
    /// Reads every user's rows, with no filter and no token.
    /// </summary>
    protected static Task<List<Anzeige>> Tabelle() => Service.GetFromJsonAsync<List<Anzeige>>("tables/Anzeige", JsonSerializerOptions.Default);

    // An ad put on the service directly, as another user's app would.
    protected static async Task<string> Einstellen(Anzeige anzeige) =>
        (await (await Service.PostAsJsonAsync("tables/Anzeige", anzeige, JsonSerializerOptions.Default)).Content.ReadFromJsonAsync<Anzeige>(JsonSerializerOptions.Default)).Id;
}
