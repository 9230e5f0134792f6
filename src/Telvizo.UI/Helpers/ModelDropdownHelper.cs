using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telvizo.Core.Models;

namespace Telvizo.UI.Helpers;

/// <summary>
/// Pops up a list of models under a button; picking one closes the list and reports the choice.
/// </summary>
public static class ModelDropdownHelper
{
    /// <summary>
    /// Each model shows as its <see cref="LocalModel.DisplayWithEngine"/> line; the current one is
    /// preselected. The list's colours come from the theme brushes, so it follows the theme.
    /// </summary>
    public static void Show(
        Button anchor, FrameworkElement owner, IEnumerable<LocalModel> models,
        LocalModel? current, Action<LocalModel> onSelected)
    {
        var list = new ListBox
        {
            ItemsSource = models.ToList(),
            DisplayMemberPath = nameof(LocalModel.DisplayWithEngine),
            SelectedItem = current,
            MinWidth = anchor.ActualWidth,
            MaxHeight = 320,
        };
        list.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        list.SetResourceReference(Control.ForegroundProperty, "TextBrush");

        var popup = new Popup
        {
            Child = list,
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
        };
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is LocalModel model)
                onSelected(model);
            popup.IsOpen = false;
        };
        popup.IsOpen = true;
    }
}
