namespace Telvizo.App
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    ///     A welcome dialog with a "Don't show again" option.
    /// </summary>
    public partial class WelcomeWindow : Window
    {
        /// <summary>Gets a value indicating whether the user checked "Don't show again".</summary>
        public bool DontShowAgain => this.DontShowCheckBox.IsChecked == true;

        public WelcomeWindow()
        {
            InitializeComponent();
            // Registers icon removal for when the window handle is created.
            WindowIconHelper.RemoveIcon(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog; callers read DontShowAgain after ShowDialog returns.
            this.DialogResult = true;
        }
    }
}
