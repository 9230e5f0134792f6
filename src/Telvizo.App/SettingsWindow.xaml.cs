/*
 * Drives the settings window: sidebar buttons switch between the General and Models sections, and
 * tab buttons switch the model list among Chat, Code, Image and Video while recording the choice
 * in _activeModelTab. That field is the state the model actions share. Adding a model configures
 * the shared Hugging Face browser view model for the current tab, shows the browser dialog, may
 * warn about Code models that lack tool calling, then starts one of three download kinds.
 * Connecting a remote model and editing a model each open their own dialog. Every action needs a
 * MainViewModel as DataContext and refreshes the list through ModelSelectorViewModel.
 */
namespace Telvizo.App
{
    using System;
    using System.Linq;
    using System.Text.Json;
    using System.Windows;
    using System.Windows.Controls;
    using Telvizo.Core.Enums;
    using Telvizo.UI.ViewModels;
    using Microsoft.EntityFrameworkCore;

    /// <summary>
    ///     Settings window with sidebar navigation (General / Models) and
    ///     tabbed model management (Chat, Code, Image, Video).
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Holds the current model tab name and starts as "Chat". Values other than "Code", "Image"
        /// or "Video" map to ModelPurpose.Chat when a model is added or connected.
        /// </summary>
        private string _activeModelTab = "Chat";

        public SettingsWindow()
        {
            InitializeComponent();
            WindowIconHelper.RemoveIcon(this);
        }

        private void GeneralNav_Click(object sender, RoutedEventArgs e)
        {
            SetActiveSection("General");
        }

        private void ModelsNav_Click(object sender, RoutedEventArgs e)
        {
            SetActiveSection("Models");
        }

        /// <summary>
        /// Tags the chosen button "Active", clears the other and shows only the matching section; a
        /// name other than "General" or "Models" leaves both sections collapsed.
        /// </summary>
        private void SetActiveSection(string section)
        {
            this.GeneralNavBtn.Tag = section == "General" ? "Active" : null;
            this.ModelsNavBtn.Tag = section == "Models" ? "Active" : null;

            this.GeneralSection.Visibility = section == "General" ? Visibility.Visible : Visibility.Collapsed;
            this.ModelsSection.Visibility = section == "Models" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChatTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveModelTab("Chat");
        }

        private void CodeTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveModelTab("Code");
        }

        private void ImageTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveModelTab("Image");
        }

        private void VideoTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveModelTab("Video");
        }

        /// <summary>
        /// The field is set before the visuals so that later add and connect actions use this tab;
        /// tags and contents are set together so exactly one of the four known tabs appears active.
        /// </summary>
        private void SetActiveModelTab(string tab)
        {
            this._activeModelTab = tab;

            this.ChatTabBtn.Tag = tab == "Chat" ? "Active" : null;
            this.CodeTabBtn.Tag = tab == "Code" ? "Active" : null;
            this.ImageTabBtn.Tag = tab == "Image" ? "Active" : null;
            this.VideoTabBtn.Tag = tab == "Video" ? "Active" : null;

            this.ChatTabContent.Visibility = tab == "Chat" ? Visibility.Visible : Visibility.Collapsed;
            this.CodeTabContent.Visibility = tab == "Code" ? Visibility.Visible : Visibility.Collapsed;
            this.ImageTabContent.Visibility = tab == "Image" ? Visibility.Visible : Visibility.Collapsed;
            this.VideoTabContent.Visibility = tab == "Video" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddModel_Click(object sender, RoutedEventArgs eventArguments)
        {
            if (this.DataContext is not MainViewModel vm)
            {
                return;
            }

            var huggingFace = vm.HuggingFaceBrowserViewModel;
            if (huggingFace == null)
            {
                return;
            }

            // The browser view model is shared across openings, so search text, results,
            // selections, errors and mode flags are reset each time; without this, results from a
            // previous tab could show under the new filter.
            huggingFace.SearchQuery = string.Empty;
            huggingFace.SearchResults.Clear();
            huggingFace.SelectedModel = null;
            huggingFace.ModelFiles.Clear();
            huggingFace.SelectableFiles.Clear();
            huggingFace.OnnxVariants.Clear();
            huggingFace.SelectedFile = null;
            huggingFace.SelectedOnnxVariant = null;
            huggingFace.ErrorMessage = string.Empty;
            huggingFace.RequireToolCalling = false;
            huggingFace.IsDiffusionMode = false;
            huggingFace.IsOnnxMode = false;

            // Image and Video search for their pipelines, accept only .safetensors files, turn on
            // diffusion mode and hide the ONNX toggle. Chat and Code both fall to the default: a
            // "gguf" search with no extension limit and the ONNX toggle available.
            switch (this._activeModelTab)
            {
                case "Image":
                    huggingFace.SearchFilter = "text-to-image";
                    huggingFace.FileExtensions = new[] { ".safetensors" };
                    huggingFace.IsDiffusionMode = true;
                    huggingFace.SupportsOnnxToggle = false;
                    huggingFace.BrowserSubtitle = "Search, browse, and install image generation models";
                    break;

                case "Video":
                    huggingFace.SearchFilter = "text-to-video,image-to-video";
                    huggingFace.FileExtensions = new[] { ".safetensors" };
                    huggingFace.IsDiffusionMode = true;
                    huggingFace.SupportsOnnxToggle = false;
                    huggingFace.BrowserSubtitle = "Search, browse, and install video generation models";
                    break;

                default:
                    huggingFace.SearchFilter = "gguf";
                    huggingFace.FileExtensions = null;
                    huggingFace.IsDiffusionMode = false;
                    huggingFace.SupportsOnnxToggle = true;
                    huggingFace.BrowserSubtitle = "Search, browse, and install GGUF models";
                    break;
            }

            huggingFace.SetRecommendations(this._activeModelTab);

            var window = new HuggingFaceBrowserWindow
            {
                Owner = this,
                DataContext = huggingFace
            };

            // ShowDialog blocks until the browser closes; a result other than true, or a missing
            // repo id, means nothing was chosen.
            var result = window.ShowDialog();

            if (result != true || window.SelectedRepoId == null)
            {
                return;
            }

            // A non-null ONNX file list marks an ONNX download, which needs no single file name;
            // every other download needs SelectedFileName.
            var isOnnxDownload = window.SelectedOnnxFiles != null;

            if (!isOnnxDownload && window.SelectedFileName == null)
            {
                return;
            }

            var modelPurpose = this._activeModelTab switch
            {
                "Code" => ModelPurpose.Code,
                "Image" => ModelPurpose.Image,
                "Video" => ModelPurpose.Video,
                _ => ModelPurpose.Chat
            };

            // Code models are checked for tool calling, first by a "tool-use" or
            // "function-calling" tag compared case-insensitively; the check is skipped when the
            // browser has no selected model.
            if (this._activeModelTab == "Code" && huggingFace.SelectedModel != null)
            {
                var hasToolUseTag = huggingFace.SelectedModel.Tags.Any(t =>
                    t.Equals("tool-use", StringComparison.OrdinalIgnoreCase) ||
                    t.Equals("function-calling", StringComparison.OrdinalIgnoreCase));

                if (!hasToolUseTag)
                {
                    // Without such a tag, the lower-cased repo id must contain "instruct" and one
                    // of the listed family names. For example, "owner/Qwen3-8B-Instruct" becomes
                    // "owner/qwen3-8b-instruct", which contains both and passes, while
                    // "owner/qwen3-8b" lacks "instruct" and fails.
                    var repoId = (window.SelectedRepoId ?? string.Empty).ToLowerInvariant();
                    var knownToolFamilies = new[] { "qwen2.5", "qwen3", "llama-3.1", "llama-3.2", "llama-3.3", "mistral", "gemma-2", "phi-3", "phi-4", "deepseek" };
                    hasToolUseTag = repoId.Contains("instruct") && knownToolFamilies.Any(f => repoId.Contains(f));
                }

                // If neither test passes, the user can still install after the warning; any answer
                // other than Yes stops here.
                if (!hasToolUseTag)
                {
                    var confirm = MessageBox.Show(
                        "This model does not appear to support tool calling. Code tab features like file operations and command execution may not work correctly.\n\nDo you want to install it anyway?",
                        "Tool Calling Not Detected",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (confirm != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            }

            // Only one download path runs: ONNX first, then diffusion when companion files were
            // chosen, otherwise a single-file download. The returned tasks are discarded, so the
            // handler returns while the download proceeds.
            if (isOnnxDownload)
            {
                var onnxFiles = window.SelectedOnnxFiles!.ToList();
                _ = vm.ModelSelectorViewModel.StartOnnxDownloadAsync(
                    window.SelectedRepoId!,
                    window.SelectedOnnxSubdirectory ?? string.Empty,
                    onnxFiles,
                    modelPurpose);
            }
            else if (window.SelectedDiffusionFiles.Count > 0)
            {
                _ = vm.ModelSelectorViewModel.StartDiffusionDownloadAsync(
                    window.SelectedRepoId!,
                    window.SelectedFileName!,
                    window.SelectedDiffusionFiles,
                    modelPurpose);
            }
            else
            {
                _ = vm.ModelSelectorViewModel.StartDownloadAsync(
                    window.SelectedRepoId!,
                    window.SelectedFileName!,
                    modelPurpose);
            }
        }

        private async void ConnectRemote_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not MainViewModel mainVm)
            {
                return;
            }

            // A new dialog view model each time means the form starts empty. The dialog sets its
            // properties only when Connect passes validation, so a true result with a null
            // DisplayName is also treated as cancelled.
            var dialogViewModel = new RemoteModelDialogViewModel();
            var dialog = new RemoteModelDialog
            {
                Owner = this,
                DataContext = dialogViewModel
            };

            var result = dialog.ShowDialog();

            if (result != true || dialog.DisplayName == null)
            {
                return;
            }

            var modelPurpose = this._activeModelTab switch
            {
                "Code" => ModelPurpose.Code,
                "Image" => ModelPurpose.Image,
                "Video" => ModelPurpose.Video,
                _ => ModelPurpose.Chat
            };

            // Endpoint, model name and key are stored as one JSON string; api_key is serialized as
            // null when left blank.
            var parameters = JsonSerializer.Serialize(new
            {
                base_url = dialog.EndpointUrl,
                model_name = dialog.ModelName,
                api_key = dialog.ApiKey
            });

            // The handler is async void, so it gives control back to the window at this await; the
            // list is reloaded only after creation completes, so the new entry appears in it.
            await mainVm.ModelManager.CreateRemoteModelAsync(
                dialog.DisplayName,
                dialog.Backend,
                parameters,
                modelPurpose);

            await mainVm.ModelSelectorViewModel.LoadModelsAsync();
        }

        private async void EditModel_Click(object sender, RoutedEventArgs e)
        {
            // The edit button's Tag carries its table row; rows without a backing model are
            // ignored.
            if (sender is not FrameworkElement element || element.Tag is not ModelTableItem tableItem)
            {
                return;
            }

            if (tableItem.Model == null)
            {
                return;
            }

            if (this.DataContext is not MainViewModel mainVm)
            {
                return;
            }

            // The configuration is loaded before the window opens, so the window shows populated
            // values.
            var configurationViewModel = new ModelConfigurationViewModel(
                mainVm.ModelManager, tableItem.Model);
            await configurationViewModel.LoadAsync();

            var configurationWindow = new ModelConfigurationWindow
            {
                Owner = this,
                DataContext = configurationViewModel,
            };
            // The dialog result is not read, so the row name and the model list are refreshed
            // however the window closes.
            configurationWindow.ShowDialog();

            // Refresh display name in the table row (may have changed)
            tableItem.DisplayName = tableItem.Model.Alias ?? tableItem.Model.Name;

            // Reload the backing collection so the table reflects config changes
            await mainVm.ModelSelectorViewModel.LoadModelsAsync();
        }
    }
}
