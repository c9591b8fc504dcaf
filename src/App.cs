using System.Windows;
using System.Windows.Media;

namespace EVRARO.Shot;

/// <summary>The program's start.</summary>
public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The application comes first: board autosave needs Application.Current.
        var app = new App();
        app.DispatcherUnhandledException += (_, e) => CrashGuard.Log("dispatcher", e.Exception);
        // The bucket cursor's icon, on the 24-unit grid of ShotCursors, dripping at (20, 22).
        app.Resources["Icon.Bucket"] = Geometry.Parse(
            "M3,11L10,4L17,11L10,18Z M6.5,7.5L3,4 M20,14C20,14 22,17 22,19.5A2,2 0 0 1 18,19.5C18,17 20,14 20,14Z");
        AxbIcon.EnsureFileType();
        return app.Run(new MainWindow(args.FirstOrDefault()));
    }
}
