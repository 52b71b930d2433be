/*
 * Starts the app: registers every service and view model as a singleton in the shared
 * IOC.Container, then builds and shows the main window. The order matters, because pages such as
 * ChatPage fetch their view models from the container as they are created.
 */
using bosxixi.Toolkit14;
using bosxixi.UI2;
using bosxixi.UI2.Services;
using Linux;
using PDFAnalyzer.VectorDB;
using SimpleInjector;
using WhisperUI.HttpStartServers;

namespace WhisperUI;

public partial class App : Application
{
    /// <summary>
    /// The one main window. It navigates, so it is also the INavigation and IWindowAccessor
    /// that the view models are given.
    /// </summary>
    public static MainWindow? MainWindow { get; private set; }

    public App()
    {
        this.InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        RegisterServices(IOC.Container);

        MainWindow = new MainWindow();
        MainWindow.Activate();
    }

    private static void RegisterServices(Container container)
    {
        // With auto-verification off, the first resolve doesn't verify, and so build, every
        // registration at once.
        container.Options.EnableAutoVerification = false;

        container.RegisterSingleton<ICustomEvent, LogCustomEvent>();
        // These delegates run on first resolution and return whatever MainWindow holds at that
        // moment; OnLaunched sets it right after registration.
        container.RegisterSingleton<INavigation>(() => MainWindow!);
        container.RegisterSingleton<IWindowAccessor>(() => MainWindow!);

        container.RegisterSingleton<ThemeColorViewModel>();
        container.RegisterSingleton<AIMediaToolkitPageViewModel>();

        // The chat and what it is handed.
        container.RegisterSingleton<IHttpStartServer, LocalLLMHttpStartServer>();
        container.RegisterSingleton<IRecordClient, StandInMicrophone>();
        container.RegisterSingleton<IMediaPlayerInstance, AplayMediaPlayerInstance>();
        container.RegisterSingleton<IAudioCaptureFunctions, AlsaAudioCaptureFunctions>();
        container.RegisterSingleton<IRAGServiceFactory, RAGServiceFactory>();
        container.RegisterSingleton<IDatabaseHelper, SqliteDatabaseHelper>();
        container.RegisterSingleton<Llama2ChatPageViewModel>();

        // The AI SSH assistant.
        container.RegisterSingleton<WhisperUI.Services.IAISSHService, WhisperUI.Services.AISSHService>();
        container.RegisterSingleton<AISSHPageViewModel>();
    }
}
