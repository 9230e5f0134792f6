using System.Windows;
using System.Windows.Controls;
using Telvizo.UI.ViewModels;

namespace Telvizo.UI.Views;

/// <summary>
/// The Code tab; it scrolls to the newest message when its view model asks.
/// </summary>
public partial class CodeChatView : UserControl
{
    public CodeChatView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CodeChatViewModel oldVm)
            oldVm.ScrollToBottomRequested -= ScrollToBottom;
        if (e.NewValue is CodeChatViewModel newVm)
            newVm.ScrollToBottomRequested += ScrollToBottom;
    }

    private void ScrollToBottom() => MessagesScrollViewer.ScrollToEnd();
}
