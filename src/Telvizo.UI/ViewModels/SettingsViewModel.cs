/*
 * Backs the settings screen: each bound property's change handler pushes the new value into a
 * service and usually persists it by changing UserSettingsService.Current and calling SaveAsync.
 * LoadAsync copies stored settings into the properties, so loading fires those same handlers and
 * saves again. Theme, max file size and API token are applied but not written to UserSettings
 * here. Deleting all data is a three-step flow: the request shows a confirm modal, and confirming
 * clears tables and output files, restores default settings, reloads and raises AllDataDeleted.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.Data;
using Telvizo.Infrastructure.FileSystem;
using Telvizo.Services.Inference;
using Telvizo.Services.Settings;
using Telvizo.UI.Themes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace Telvizo.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly IHuggingFaceClient _hfClient;
    private readonly UserSettingsService _settingsService;
    private readonly ModelFileService _modelFileService;
    private readonly DiffusionInferenceService _diffusionService;
    private readonly TelvizoDbContext _dbContext;

    /// <summary>Maximum file size in MB configured in Settings.</summary>
    public static int CurrentMaxFileSizeMb { get; private set; } = 5;

    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private bool _showGettingStarted = true;
    [ObservableProperty] private ThemeMode _selectedTheme;
    [ObservableProperty] private int _maxFileSizeMb = 5;
    [ObservableProperty] private string _huggingFaceApiToken = string.Empty;

    /// <summary>
    /// Start from a fresh UserSettings' defaults; field initializers do not run the change
    /// handlers, so nothing is saved before LoadAsync.
    /// </summary>
    [ObservableProperty] private string _modelsPath = new UserSettings().ModelsPath;
    [ObservableProperty] private string _imagesPath = new UserSettings().ImagesPath;
    [ObservableProperty] private string _videosPath = new UserSettings().VideosPath;

    /// <summary>True when the confirmation modal is shown before deleting all data.</summary>
    [ObservableProperty] private bool _isDeleteAllConfirmVisible;

    /// <summary>
    /// GPU memory optimization toggles.
    /// </summary>
    [ObservableProperty] private bool _keepClipOnCpu;
    [ObservableProperty] private bool _keepVaeOnCpu;

    /// <summary>
    /// Tiled VAE decoding toggle.
    /// </summary>
    [ObservableProperty] private bool _vaeTiling;

    /// <summary>
    /// Raised after user confirms "Delete All Data", so listeners can refresh.
    /// </summary>
    public event Func<Task>? AllDataDeleted;

    public SettingsViewModel(
        IHuggingFaceClient hfClient,
        UserSettingsService settingsService,
        ModelFileService modelFileService,
        DiffusionInferenceService diffusionService,
        TelvizoDbContext dbContext)
    {
        _hfClient = hfClient;
        _settingsService = settingsService;
        _modelFileService = modelFileService;
        _diffusionService = diffusionService;
        _dbContext = dbContext;
    }

    public Task LoadAsync()
    {
        // Triggers OnHuggingFaceApiTokenChanged when the value differs, which hands the client
        // back a trimmed token, or null for blank.
        HuggingFaceApiToken = _hfClient.ApiToken ?? string.Empty;
        var s = _settingsService.Current;
        // Each assignment that changes a value runs its handler, which saves Current again; values
        // equal to the current field save nothing.
        DisplayName = s.DisplayName;
        ShowGettingStarted = s.ShowGettingStarted;
        // Each path handler saves all three paths, so the saved ones are read before the first
        // handler writes the fields' older values over them.
        var (imagesPath, videosPath) = (s.ImagesPath, s.VideosPath);
        ModelsPath = s.ModelsPath;
        ImagesPath = imagesPath;
        VideosPath = videosPath;
        KeepClipOnCpu = s.KeepClipOnCpu;
        KeepVaeOnCpu = s.KeepVaeOnCpu;
        VaeTiling = s.VaeTiling;
        // The handlers are async void, so their saves are still running, unobserved, when this
        // completed task returns.
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void BrowseModelsPath()
    {
        var folder = BrowseFolder("Select Model Files Folder", ModelsPath);
        if (folder is not null) ModelsPath = folder;
    }

    [RelayCommand]
    private void BrowseImagesPath()
    {
        var folder = BrowseFolder("Select Generated Images Folder", ImagesPath);
        if (folder is not null) ImagesPath = folder;
    }

    [RelayCommand]
    private void BrowseVideosPath()
    {
        var folder = BrowseFolder("Select Generated Videos Folder", VideosPath);
        if (folder is not null) VideosPath = folder;
    }

    /// <summary>
    /// Returns null when the dialog is cancelled; InitialDirectory is set only for an existing
    /// folder, so a stale or empty path leaves the dialog's default start location.
    /// </summary>
    private static string? BrowseFolder(string title, string currentPath)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title
        };
        if (Directory.Exists(currentPath))
            dialog.InitialDirectory = currentPath;

        return dialog.ShowDialog() != true ? null : dialog.FolderName;
    }

    /// <summary>
    /// Always writes all three paths from the fields, whichever one changed.
    /// </summary>
    private async Task SavePathsAsync()
    {
        var settings = _settingsService.Current;
        settings.ModelsPath = ModelsPath;
        settings.ImagesPath = ImagesPath;
        settings.VideosPath = VideosPath;
        await _settingsService.SaveAsync(settings);
    }

    [RelayCommand]
    private void RequestDeleteAllData() => IsDeleteAllConfirmVisible = true;

    [RelayCommand]
    private void CancelDeleteAllData() => IsDeleteAllConfirmVisible = false;

    [RelayCommand]
    private async Task ConfirmDeleteAllDataAsync()
    {
        // The modal is hidden before the deletes start, so it closes even if a later step throws.
        IsDeleteAllConfirmVisible = false;

        // Delete all conversations and related data from DB
        await _dbContext.Database.ExecuteSqlRawAsync("DELETE FROM ConversationTags");
        // Link and child tables such as ConversationTags and Messages are cleared before Tags and
        // Conversations, the rows they may reference.
        await _dbContext.Database.ExecuteSqlRawAsync("DELETE FROM Tags");
        await _dbContext.Database.ExecuteSqlRawAsync("DELETE FROM Messages");
        await _dbContext.Database.ExecuteSqlRawAsync("DELETE FROM ModelPresets");
        await _dbContext.Database.ExecuteSqlRawAsync("DELETE FROM Conversations");
        await _dbContext.Database.ExecuteSqlRawAsync("DELETE FROM LocalModels");
        // Personas with IsBuiltIn set are kept; only user-made ones go.
        await _dbContext.Database.ExecuteSqlRawAsync("DELETE FROM Personas WHERE IsBuiltIn = 0");

        // Delete all files in ImagesPath and VideosPath
        if (Directory.Exists(ImagesPath))
        {
            // Only top-level files are deleted and subfolders stay; the first failing delete
            // silently skips the remaining files in that folder.
            try
            {
                var files = Directory.GetFiles(ImagesPath);
                foreach (var f in files)
                    System.IO.File.Delete(f);
            }
            catch { /* ignore */ }
        }

        if (Directory.Exists(VideosPath))
        {
            try
            {
                var files = Directory.GetFiles(VideosPath);
                foreach (var f in files)
                    System.IO.File.Delete(f);
            }
            catch { /* ignore */ }
        }

        // Reset settings to defaults
        var defaultSettings = new UserSettings();
        // LoadAsync then copies these defaults into the properties, whose path handlers also point
        // the model and diffusion services at the default folders. When AllDataDeleted has several
        // subscribers, invoking the Func<Task> calls each in turn but returns, and so awaits, only
        // the last one's task.
        await _settingsService.SaveAsync(defaultSettings);

        // Reload settings to refresh the UI state
        await LoadAsync();

        // Refresh primary views
        if (AllDataDeleted is not null)
            await AllDataDeleted();
    }

    /// <summary>
    /// Exceptions from SaveAsync in this async void handler are not caught here and reach the
    /// synchronization context.
    /// </summary>
    async partial void OnDisplayNameChanged(string value)
    {
        var current = _settingsService.Current;
        current.DisplayName = value;
        await _settingsService.SaveAsync(current);
    }

    async partial void OnShowGettingStartedChanged(bool value)
    {
        var current = _settingsService.Current;
        current.ShowGettingStarted = value;
        await _settingsService.SaveAsync(current);
    }

    /// <summary>
    /// The theme is applied at once but not stored, and LoadAsync does not set it.
    /// </summary>
    partial void OnSelectedThemeChanged(ThemeMode value) => ThemeManager.ApplyTheme(value);
    /// <summary>
    /// Keeps the static mirror in step with the bound value; nothing is persisted.
    /// </summary>
    partial void OnMaxFileSizeMbChanged(int value) => CurrentMaxFileSizeMb = value;

    /// <summary>
    /// For example "  abc " is passed as "abc", while "" or spaces clear the token; the property
    /// itself keeps the untrimmed text.
    /// </summary>
    partial void OnHuggingFaceApiTokenChanged(string value)
        => _hfClient.SetApiToken(string.IsNullOrWhiteSpace(value) ? null : value.Trim());

    /// <summary>
    /// The file service is updated before saving, so it uses the new folder even if the save fails.
    /// </summary>
    async partial void OnModelsPathChanged(string value)
    {
        _modelFileService.UpdateStoragePath(value);
        await SavePathsAsync();
    }

    /// <summary>
    /// Image and video outputs both go through the diffusion service, one setter each.
    /// </summary>
    async partial void OnImagesPathChanged(string value)
    {
        _diffusionService.UpdateImagesPath(value);
        await SavePathsAsync();
    }

    async partial void OnVideosPathChanged(string value)
    {
        _diffusionService.UpdateVideosPath(value);
        await SavePathsAsync();
    }

    /// <summary>
    /// The GPU memory toggles follow the same read, change, save pattern as the display name.
    /// </summary>
    async partial void OnKeepClipOnCpuChanged(bool value)
    {
        var s = _settingsService.Current;
        s.KeepClipOnCpu = value;
        await _settingsService.SaveAsync(s);
    }

    async partial void OnKeepVaeOnCpuChanged(bool value)
    {
        var s = _settingsService.Current;
        s.KeepVaeOnCpu = value;
        await _settingsService.SaveAsync(s);
    }

    /// <summary>
    /// Saved immediately, like the two CPU toggles above.
    /// </summary>
    async partial void OnVaeTilingChanged(bool value)
    {
        var s = _settingsService.Current;
        s.VaeTiling = value;
        await _settingsService.SaveAsync(s);
    }
}
