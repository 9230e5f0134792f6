/*
 * Shows a video player window whose title-bar icon is removed once its native window is created.
 */
namespace Telvizo.App
{
    using System.Windows;
    using System.Windows.Controls;
    using Telvizo.UI.ViewModels;

    /// <summary>
    ///     Video player window.
    /// </summary>
    public partial class VideoPlaybackWindow : Window
    {
        public VideoPlaybackWindow()
        {
            InitializeComponent();
            WindowIconHelper.RemoveIcon(this);
        }
    }
}
