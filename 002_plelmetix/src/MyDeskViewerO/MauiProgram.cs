namespace pl.elmetix.MyDeskViewerO;

/// <summary>The app's start: the host calls CreateMauiApp and runs the App it builds.</summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        MauiAppBuilder builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
