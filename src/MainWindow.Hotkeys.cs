/*
 * Clicking Hotkeys opens the settings workspace through SettingsWorkspace.
 */
using System.Windows;

namespace ValvoLor;

public partial class MainWindow
{
    private void Hotkeys_Click(object sender, RoutedEventArgs e) => SettingsWorkspace(true, -1);
}
