using Uno.UI.Hosting;

// Starts the app on the desktop host (X11).
UnoPlatformHostBuilder.Create()
    .App(() => new mykleinanzeigeapp.App())
    .UseX11()
    .Build()
    .Run();
