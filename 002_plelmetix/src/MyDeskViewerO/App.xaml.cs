/*
 * Builds the single application window, with MainPage at the root of a NavigationPage.
 */
using System.Runtime.CompilerServices;

namespace pl.elmetix.MyDeskViewerO;

public sealed class App : Application
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public App()
    {
    }

    /// <summary>The one window: MainPage inside a NavigationPage.</summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        // Runs before MainPage is constructed, on each call to CreateWindow.
        RuntimeDebugLogging.Initialize();
        return new Window(new NavigationPage(new MainPage()));
    }
}
