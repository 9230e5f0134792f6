using System.Windows;
using System.Windows.Controls;
using Telvizo.UI.ViewModels;

namespace Telvizo.UI.Views;

/// <summary>
/// The Chat tab; it scrolls to the newest message when its view model asks.
/// </summary>
public partial class ChatView : UserControl
{
    public ChatView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ChatViewModel oldVm)
            oldVm.ScrollToBottomRequested -= ScrollToBottom;
        if (e.NewValue is ChatViewModel newVm)
            newVm.ScrollToBottomRequested += ScrollToBottom;
    }

    private void ScrollToBottom() => MessagesScrollViewer.ScrollToEnd();
}
