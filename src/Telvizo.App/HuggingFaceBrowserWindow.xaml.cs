/*
 * Lets the user pick a model in a browser dialog. On Install it copies the current selection from
 * the view model into public properties for the caller and closes with true. It handles three
 * modes: an ONNX variant (repository, subdirectory and file list), a diffusion file set (each
 * checked file with its component type), or a single file. If the needed selection is missing, the
 * dialog stays open. Cancel closes it with false.
 */
using Telvizo.Core.Models;
using Telvizo.UI.ViewModels;

namespace Telvizo.App;

public partial class HuggingFaceBrowserWindow : System.Windows.Window
{
    public string? SelectedRepoId { get; private set; }
    public string? SelectedFileName { get; private set; }
    public string? SelectedOnnxSubdirectory { get; private set; }
    public IReadOnlyList<HfFileInfo>? SelectedOnnxFiles { get; private set; }
    /// <summary>
    /// Filled only in diffusion mode and stays empty for the other modes.
    /// </summary>
    public List<(string FileName, string ComponentType)> SelectedDiffusionFiles { get; } = [];

    public HuggingFaceBrowserWindow()
    {
        InitializeComponent();
        WindowIconHelper.RemoveIcon(this);
    }

    private void Install_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not HuggingFaceBrowserViewModel vm || vm.SelectedModel is null)
            return;

        if (vm.IsOnnxMode)
        {
            if (vm.SelectedOnnxVariant is null) return;
            SelectedRepoId = vm.SelectedModel.Id;
            SelectedOnnxSubdirectory = vm.SelectedOnnxVariant.Subdirectory;
            SelectedOnnxFiles = vm.SelectedOnnxVariant.Files;
            DialogResult = true;
        }
        else if (vm.IsDiffusionMode)
        {
            // Example: with a checked "VAE" file and a checked "Model" file, FileName becomes the
            // Model file's path, and both pairs are added in list order.
            var selected = vm.SelectableFiles.Where(f => f.IsSelected).ToList();
            if (selected.Count == 0) return;
            SelectedRepoId = vm.SelectedModel.Id;
            // FileName = the checkpoint component, or the first selected file if none is marked as such.
            SelectedFileName = selected.FirstOrDefault(f => f.ComponentType == "Model")?.File.Path
                ?? selected[0].File.Path;
            foreach (var item in selected)
                SelectedDiffusionFiles.Add((item.File.Path, item.ComponentType));
            DialogResult = true;
        }
        else if (vm.SelectedFile is not null)
        {
            SelectedRepoId = vm.SelectedModel.Id;
            SelectedFileName = vm.SelectedFile.Path;
            DialogResult = true;
        }
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
