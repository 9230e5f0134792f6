namespace Telvizo.App
{
    using Telvizo.Core.Enums;
    using Telvizo.UI.ViewModels;
    using System.Windows;

    /// <summary>
    ///     Dialog window for adding or editing a remote model connection.
    /// </summary>
    public partial class RemoteModelDialog : Window
    {
        public RemoteModelDialog()
        {
            InitializeComponent();
            WindowIconHelper.RemoveIcon(this);
        }

        /// <summary>Gets the connection display name entered by the user.</summary>
        public string? DisplayName { get; private set; }

        /// <summary>Gets the normalized endpoint URL.</summary>
        public string? EndpointUrl { get; private set; }

        /// <summary>Gets the backend's model identifier.</summary>
        public string? ModelName { get; private set; }

        /// <summary>Gets the optional API key.</summary>
        public string? ApiKey { get; private set; }

        /// <summary>Gets the selected backend kind.</summary>
        public InferenceEngineKind Backend { get; private set; }


        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not RemoteModelDialogViewModel viewModel)
            {
                return;
            }

            // An invalid form leaves the dialog open with no result set, so the user can correct
            // the fields.
            if (!viewModel.IsValid)
            {
                return;
            }

            this.Backend = viewModel.SelectedBackend.Kind;
            this.DisplayName = viewModel.DisplayName.Trim();
            this.EndpointUrl = viewModel.EndpointUrl.Trim();
            this.ModelName = viewModel.ModelName.Trim();
            // A blank or whitespace key becomes null rather than an empty string, so callers can
            // test for "no key" with a null check.
            this.ApiKey = string.IsNullOrWhiteSpace(viewModel.ApiKey)
                ? null
                : viewModel.ApiKey.Trim();
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true; the
            // properties above must be assigned first.
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
