using System.Windows;

namespace EVRARO.Shot;

/// <summary>The program's start.</summary>
public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The application comes first: board autosave needs Application.Current.
        var app = new App();
        return app.Run(new MainWindow(args.FirstOrDefault()));
    }
}
