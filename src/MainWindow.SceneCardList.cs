/*
 * Handles the scene card list: a selection change selects that scene in the editor, and a
 * double-click also opens the scene for editing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValvoLor;

public partial class MainWindow
{
    private void SceneCardList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while loading or while the cards are rebuilt are ignored, so
        // they do not call SelectScene.
        if (_loading || _refreshingSceneCards)
            return;
        if (SceneCards.SelectedItem is SceneData scene)
            SelectScene(scene);
    }

    private void SceneCardList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SceneCards.SelectedItem is SceneData scene)
        {
            SelectScene(scene);
            EditScene_Click(this, new RoutedEventArgs());
        }
    }
}
