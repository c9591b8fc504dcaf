using System.Windows;
using System.Windows.Input;

namespace EVRARO.Shot;

/// <summary>
/// Alt held for a drag would open the window's menu when it is let go; <see cref="Mask"/> keeps
/// that one release from reaching the menu.
/// </summary>
public static class AltKey
{
    private static bool _masked;

    static AltKey() =>
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyUpEvent, new KeyEventHandler(OnKeyUp));

    public static void Mask() => _masked = true;

    private static void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (!_masked || (e.Key == Key.System ? e.SystemKey : e.Key) is not (Key.LeftAlt or Key.RightAlt)) return;
        _masked = false;
        e.Handled = true;
    }
}
