using System.Windows;
using System.Windows.Controls;
using Telvizo.UI.ViewModels;

namespace Telvizo.UI.Views;

/// <summary>
/// The Image tab; it scrolls to the newest message when its view model asks.
/// </summary>
public partial class ImageChatView : UserControl
{
    public ImageChatView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ImageChatViewModel oldVm)
            oldVm.ScrollToBottomRequested -= ScrollToBottom;
        if (e.NewValue is ImageChatViewModel newVm)
            newVm.ScrollToBottomRequested += ScrollToBottom;
    }

    private void ScrollToBottom() => MessagesScrollViewer.ScrollToEnd();
}
