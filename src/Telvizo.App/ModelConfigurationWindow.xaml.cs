namespace Telvizo.App
{
    using Telvizo.UI.ViewModels;
    using Microsoft.Win32;
    using System.Windows;

    /// <summary>
    ///     Dialog for editing per-model configuration parameters.
    /// </summary>
    public partial class ModelConfigurationWindow : Window
    {
        public ModelConfigurationWindow()
        {
            InitializeComponent();
            // The icon is stripped on SourceInitialized, so this call only registers a handler and
            // must run before the window is shown.
            WindowIconHelper.RemoveIcon(this);
        }
    }
}
