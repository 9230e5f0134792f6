/*
 * Code-behind for the video chat screen that links keyboard, dropdown and scrolling to the current
 * VideoChatViewModel. It follows DataContext changes so that only the current view model's scroll
 * requests reach this view's scroll viewer.
 */
using System.Windows;
using System.Windows.Controls;
using Telvizo.Core.Models;
using Telvizo.UI.Helpers;
using Telvizo.UI.ViewModels;

namespace Telvizo.UI.Views;

public partial class VideoChatView : UserControl
{
    public VideoChatView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops it from scrolling this view and from holding a
        // reference to it after replacement.
        if (e.OldValue is VideoChatViewModel oldVm)
            oldVm.ScrollToBottomRequested -= ScrollToBottom;
        if (e.NewValue is VideoChatViewModel newVm)
            newVm.ScrollToBottomRequested += ScrollToBottom;
    }

    private void ScrollToBottom()
    {
        MessagesScrollViewer.ScrollToEnd();
    }

    private void ModelDropdownButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || DataContext is not VideoChatViewModel vm) return;

        // The callback assigns the picked model straight to the view model's CurrentModel.
        ModelDropdownHelper.Show(
            button, this, vm.AvailableModels, vm.CurrentModel,
            (LocalModel m) => vm.CurrentModel = m);
    }

    private void InputTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Shift+Enter is left unhandled, so the text box still processes the key.
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
                return;

            // Plain Enter is always consumed, even when the command cannot run, so the key never
            // reaches the text box.
            e.Handled = true;
            if (DataContext is VideoChatViewModel vm && vm.GenerateVideoCommand.CanExecute(null))
                vm.GenerateVideoCommand.Execute(null);
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape is consumed only while generating; otherwise it passes on to other handlers.
            if (DataContext is VideoChatViewModel vm && vm.IsGenerating)
            {
                vm.StopGenerationCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
