using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.WindowsAzure.MobileServices;
using Windows.UI.Popups;

namespace mykleinanzeigeapp
{
    public partial class App : Application
    {
        // The address of the mobile service comes from a setting, so that it points at this machine.
        public static MobileServiceClient MobileService = new MobileServiceClient(
            Environment.GetEnvironmentVariable("MOBILE_SERVICE_URL") ?? "http://127.0.0.1:5080/");

        public static Window Fenster { get; private set; }

        public App()
        {
            this.InitializeComponent();
        }

        // A MessageDialog shows only once it is tied to the window.
        public static MessageDialog AnFensterBinden(MessageDialog dialog)
        {
            WinRT.Interop.InitializeWithWindow.Initialize(dialog, WinRT.Interop.WindowNative.GetWindowHandle(Fenster));
            return dialog;
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            Fenster = new Window();
            Frame rootFrame = new Frame();
            Fenster.Content = rootFrame;
            rootFrame.Navigate(typeof(MainPage), args.Arguments);
            Fenster.Activate();
        }
    }
}
