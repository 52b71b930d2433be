using Uno.UI.Hosting;

namespace WhisperUI;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildHost().Run();
    }

    /// <summary>
    /// The app's host on Uno's X11 desktop runtime. The tests start the same host.
    /// </summary>
    public static UnoPlatformHost BuildHost()
    {
        return UnoPlatformHostBuilder.Create()
            .App(() => new App())
            // Xvfb has no GPU, and Mesa's software Vulkan draws nothing there: Skia draws in software.
            .UseX11(x11 => x11.ForceRenderingBackend(X11RenderingBackend.Software))
            .Build();
    }
}
