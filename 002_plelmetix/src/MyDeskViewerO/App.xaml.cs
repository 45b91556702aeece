using System.Runtime.CompilerServices;

namespace pl.elmetix.MyDeskViewerO;

/// <summary>
/// Root MAUI application object for the viewer.
/// </summary>
public sealed class App : Application
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public App()
    {
    }
}
