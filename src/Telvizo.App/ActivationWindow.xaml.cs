/*
 * Shows the activation view model as a dialog that closes with true on success or false on exit,
 * and cancels any pending sign-in once the window closes.
 */
using Telvizo.UI.ViewModels;

namespace Telvizo.App;

public partial class ActivationWindow
{
    private bool _closed;

    public ActivationWindow(ActivationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        WindowIconHelper.RemoveIcon(this);

        viewModel.ActivationSucceeded += (_, _) => CloseWith(true);
        viewModel.ExitRequested += (_, _) => CloseWith(false);
        Closed += (_, _) => { _closed = true; viewModel.CancelPendingSignIn(); };
    }

    private void CloseWith(bool result)
    {
        // Setting DialogResult after the window has closed throws, so view model events that
        // arrive late are dropped.
        if (_closed) return;
        DialogResult = result;
    }
}
