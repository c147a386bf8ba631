using System.Windows.Controls;

namespace TorviLia.Services;

// === TOP-LEVEL VIEW HOST ===
// MainWindow registers its ContentHost ContentControl here so views can swap themselves in
// without pushing to NavigationWindow's history stack.
public static class Nav
{
    /// <summary>
    /// Views shown before Register are dropped silently.
    /// </summary>
    private static ContentControl? _host;

    public static void Register(ContentControl host) => _host = host;

    public static void Show(UserControl view)
    {
        // This replaces the whole view with no back history; the old view is simply released.
        if (_host != null) _host.Content = view;
    }
}
