/*
 * Runs the main window's four conversation tabs (Chat, Code, Image, Video). Each tab keeps a full
 * in-memory list loaded from the chat service. A filtered, sorted observable list and a selection
 * are built from it, and selecting a conversation fetches its details into that tab's chat view
 * model. The constructor connects child view models and the inference, image and video generation
 * services through events, and queues service events onto the UI dispatcher. InitializeAsync must
 * run after construction: it loads conversations, tags, models, personas and settings, pushes
 * models to each tab by purpose and starts the access status timer. Per-tab suppress flags let
 * code change a selection without the change handler reloading it.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Chat;
using Telvizo.Services.Code;
using Telvizo.Services.Export;
using Telvizo.Services.Image;
using Telvizo.Services.Video;
using Microsoft.Win32;
using System.Windows.Threading;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// Root ViewModel managing the chat conversation list, active conversation,
/// model selection, and persona picker for the main window.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Created once by InitializeAsync and kept here. It re-reads the access state every 15
    /// minutes, so the status shown is refreshed even when no Changed event arrives.
    /// </summary>
    private DispatcherTimer? _accessStatusTimer;
    /// <summary>
    /// Dispatcher of the thread that ran the constructor. Service and access-gate events are queued
    /// onto it with BeginInvoke, so bound properties change on that thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly ChatService _chatService;
    private readonly CodeChatService _codeChatService;
    private readonly ImageChatService _imageChatService;
    private readonly VideoChatService _videoChatService;
    private readonly IModelManager _modelManager;
    private readonly ExportService _exportService;
    private readonly StatisticsService _statisticsService;
    private readonly IUpdateService _updateService;

    /// <summary>
    /// Unfiltered per-tab lists. The observable Conversations, CodeConversations,
    /// ImageConversations and VideoConversations collections are rebuilt from these by the refresh
    /// methods, so an add, remove or rename must reach these lists to show up.
    /// </summary>
    private List<Conversation> _allConversations = new();
    private List<Conversation> _allCodeConversations = new();
    private List<Conversation> _allImageConversations = new();
    private List<Conversation> _allVideoConversations = new();
    /// <summary>
    /// Number of matching messages per conversation from the last chat message search. Cleared at
    /// the start of every chat list refresh and read by GetSearchMatchCount.
    /// </summary>
    private Dictionary<Guid, int> _searchMatchCounts = new();
    /// <summary>
    /// While one of these flags is set, the matching OnSelected...Changed handler returns at once.
    /// Code can then set a selection, or rebuild the list the selection binds to, without fetching
    /// and loading the conversation again or resetting the tab's active flag.
    /// </summary>
    private bool _suppressConversationChange;
    private bool _suppressCodeConversationChange;
    private bool _suppressImageConversationChange;
    private bool _suppressVideoConversationChange;

    /// <summary>
    /// Built-in persona names mapped to system prompts for NewConversation. "No Persona" maps to
    /// null, meaning no system prompt. A name missing from the table also yields null through
    /// TryGetValue.
    /// </summary>
    public static readonly Dictionary<string, string?> PersonaDefinitions = new()
    {
        ["No Persona"] = null,
        ["Default"] = "You are a helpful, harmless, and honest AI assistant.",
        ["Coder"] = "You are an expert software engineer. Write clean, efficient code with clear explanations.",
        ["Writer"] = "You are a skilled creative writer and editor. Help with writing, editing, and storytelling.",
        ["Tutor"] = "You are a patient and knowledgeable tutor. Explain concepts clearly and encourage learning.",
    };

    /// <summary>
    /// Colours handed out in turn to new tags by CreateTagAsync, wrapping round after the seventh.
    /// </summary>
    private static readonly string[] DefaultTagColors =
    {
        "#3B82F6", "#22C55E", "#EAB308", "#EF4444",
        "#A855F7", "#EC4899", "#F97316",
    };

    [ObservableProperty] private ChatViewModel _activeChatViewModel = null!;

    [ObservableProperty] private ModelSelectorViewModel _modelSelectorViewModel = null!;

    [ObservableProperty] private SettingsViewModel _settingsViewModel = null!;

    [ObservableProperty] private PersonaSelectorViewModel _personaSelectorViewModel = null!;

    [ObservableProperty] private PersonaEditorViewModel _personaEditorViewModel = null!;

    [ObservableProperty] private HuggingFaceBrowserViewModel _huggingFaceBrowserViewModel = null!;

    public IModelManager ModelManager => _modelManager;
    public IAccessGate AccessGate { get; }

    /// <summary>
    /// Visible chat list after filter mode, search and tag filter, pinned first. Its contents are
    /// replaced wholesale on each refresh.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Conversation> _conversations = new();

    [ObservableProperty] private Conversation? _selectedConversation;

    [ObservableProperty] private string _statusText = "Ready";

    [ObservableProperty] private bool _isSettingsOpen;

    [ObservableProperty] private bool _hasActiveConversation;

    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>
    /// Only "Archived" and "All" have their own branch in the refresh. "Recent" and any other value
    /// show only unarchived conversations. The code, image and video filter modes follow the same
    /// rule.
    /// </summary>
    [ObservableProperty] private string _chatFilterMode = "Recent";

    [ObservableProperty] private bool _isDeleteConfirmVisible;

    [ObservableProperty] private Conversation? _conversationToDelete;

    [ObservableProperty] private bool _isRenameDialogVisible;

    [ObservableProperty] private Conversation? _conversationToRename;

    [ObservableProperty] private string _renameText = string.Empty;

    [ObservableProperty] private bool _isPersonaSelectorOpen;

    [ObservableProperty] private bool _isPersonaEditorOpen;

    // ── Code tab properties ─────────────────────────────────────
    [ObservableProperty] private CodeChatViewModel _activeCodeChatViewModel = null!;
    [ObservableProperty] private ObservableCollection<Conversation> _codeConversations = new();
    [ObservableProperty] private Conversation? _selectedCodeConversation;
    [ObservableProperty] private bool _hasActiveCodeConversation;
    [ObservableProperty] private string _codeSearchText = string.Empty;
    [ObservableProperty] private string _codeFilterMode = "Recent";

    // ── Image tab properties ────────────────────────────────────
    [ObservableProperty] private ImageChatViewModel _activeImageChatViewModel = null!;
    [ObservableProperty] private ObservableCollection<Conversation> _imageConversations = new();
    [ObservableProperty] private Conversation? _selectedImageConversation;
    [ObservableProperty] private bool _hasActiveImageConversation;
    [ObservableProperty] private string _imageSearchText = string.Empty;
    [ObservableProperty] private string _imageFilterMode = "Recent";

    // ── Video tab properties ────────────────────────────────────
    [ObservableProperty] private VideoChatViewModel _activeVideoChatViewModel = null!;
    [ObservableProperty] private ObservableCollection<Conversation> _videoConversations = new();
    [ObservableProperty] private Conversation? _selectedVideoConversation;
    [ObservableProperty] private bool _hasActiveVideoConversation;
    [ObservableProperty] private string _videoSearchText = string.Empty;
    [ObservableProperty] private string _videoFilterMode = "Recent";

    // ── Navigation properties ───────────────────────────────────
    [ObservableProperty] private string _activeNavTab = "Chat";
    /// <summary>
    /// The leading underscore marks the WPF access key. OnActiveNavTabChanged swaps this text to
    /// match the tab.
    /// </summary>
    [ObservableProperty] private string _newSessionLabel = "_New Chat";

    // ── Statistics properties ───────────────────────────────────
    [ObservableProperty] private ConversationStatistics? _statistics;
    [ObservableProperty] private bool _isStatisticsVisible;
    [ObservableProperty] private string _statisticsTitle = string.Empty;
    /// <summary>
    /// Mirrors AccessGate.Current.IsReadOnly. Set by UpdateAccessStatus at start-up, on each gate
    /// Changed event and on each timer tick.
    /// </summary>
    [ObservableProperty] private bool _isReadOnly;
    [ObservableProperty] private string _accessStatusText = string.Empty;
    public ToastViewModel Toast { get; } = new();

    // ── Tag properties ────────────────────────────────────────
    [ObservableProperty] private ObservableCollection<Tag> _tags = new();
    [ObservableProperty] private Tag? _selectedTagFilter;

    public event Action? HuggingFaceBrowserRequested;
    public event Action? AboutRequested;
    public event Action? ActivateLicenseRequested;
    public event Action<UpdateInfo>? UpdateAvailableRequested;

    /// <summary>
    /// Takes every service and child view model from the caller and only wires events; no data is
    /// loaded until InitializeAsync runs. The inference and generation services are not kept in
    /// fields, only subscribed to.
    /// </summary>
    public MainViewModel(
        ChatService chatService,
        CodeChatService codeChatService,
        ImageChatService imageChatService,
        VideoChatService videoChatService,
        IModelManager modelManager,
        ExportService exportService,
        StatisticsService statisticsService,
        IInferenceService inferenceService,
        IImageGenerationService imageGenerationService,
        IVideoGenerationService videoGenerationService,
        IAccessGate accessGate,
        IUpdateService updateService,
        ChatViewModel chatViewModel,
        CodeChatViewModel codeChatViewModel,
        ImageChatViewModel imageChatViewModel,
        VideoChatViewModel videoChatViewModel,
        ModelSelectorViewModel modelSelectorViewModel,
        SettingsViewModel settingsViewModel,
        PersonaSelectorViewModel personaSelectorViewModel,
        PersonaEditorViewModel personaEditorViewModel,
        HuggingFaceBrowserViewModel huggingFaceBrowserViewModel)
    {
        // Captures the current thread's dispatcher, so this object must be constructed on the UI
        // thread for the queued handlers to run there.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _chatService = chatService;
        _codeChatService = codeChatService;
        _imageChatService = imageChatService;
        _videoChatService = videoChatService;
        _modelManager = modelManager;
        _exportService = exportService;
        _statisticsService = statisticsService;
        _updateService = updateService;
        AccessGate = accessGate;
        // The status update is queued onto the captured dispatcher, so it runs on that thread
        // whichever thread raises Changed.
        AccessGate.Changed += (_, _) => _dispatcher.BeginInvoke(UpdateAccessStatus);
        ActiveChatViewModel = chatViewModel;
        ActiveCodeChatViewModel = codeChatViewModel;
        ActiveImageChatViewModel = imageChatViewModel;
        ActiveVideoChatViewModel = videoChatViewModel;
        ModelSelectorViewModel = modelSelectorViewModel;
        SettingsViewModel = settingsViewModel;
        PersonaSelectorViewModel = personaSelectorViewModel;
        PersonaEditorViewModel = personaEditorViewModel;
        HuggingFaceBrowserViewModel = huggingFaceBrowserViewModel;

        PersonaSelectorViewModel.PersonaSelected += OnPersonaSelected;
        // A saved persona becomes visible in the picker by reloading the picker's whole list.
        PersonaEditorViewModel.Saved += () =>
            PersonaSelectorViewModel.LoadPersonasCommand.Execute(null);
        // After a full data wipe, OnAllDataDeletedAsync clears this view model's lists and
        // selections and reloads models and personas.
        SettingsViewModel.AllDataDeleted += OnAllDataDeletedAsync;
        HuggingFaceBrowserViewModel.ModelDownloaded += OnHuggingFaceModelDownloaded;

        ModelSelectorViewModel.DownloadCompleted += (model) =>
            Toast.ShowToast($"Downloaded: {model.Name}", ToastLevel.Success);

        // Subscribe to initial chat view model events
        if (ActiveChatViewModel != null)
        {
            // Fork, create and title events from the chat view model keep _allConversations in
            // step with what it saves.
            ActiveChatViewModel.ForkRequested += OnForkRequested;
            ActiveChatViewModel.ConversationCreated += OnConversationCreated;
            ActiveChatViewModel.ConversationTitleUpdated += OnConversationTitleUpdated;
        }
        if (ActiveCodeChatViewModel != null)
        {
            ActiveCodeChatViewModel.ConversationCreated += OnCodeConversationCreated;
            ActiveCodeChatViewModel.ConversationTitleUpdated += OnCodeConversationTitleUpdated;
        }
        if (ActiveImageChatViewModel != null)
        {
            ActiveImageChatViewModel.ConversationCreated += OnImageConversationCreated;
            ActiveImageChatViewModel.ConversationTitleUpdated += OnImageConversationTitleUpdated;
        }
        if (ActiveVideoChatViewModel != null)
        {
            ActiveVideoChatViewModel.ConversationCreated += OnVideoConversationCreated;
            ActiveVideoChatViewModel.ConversationTitleUpdated += OnVideoConversationTitleUpdated;
        }

        // A load from the shared inference service is shown on the tab that is active when the
        // queued handler runs. That is Code, Image or Video if that tab's view model exists,
        // otherwise Chat. Example: a load started while on Code sets only the code view model's
        // loading flag and name.
        inferenceService.ModelLoadingStarted += (name) =>
            _dispatcher.BeginInvoke(() =>
            {
                switch (ActiveNavTab)
                {
                    case "Code" when ActiveCodeChatViewModel != null:
                        ActiveCodeChatViewModel.IsModelLoading = true;
                        ActiveCodeChatViewModel.LoadingModelName = name;
                        break;
                    case "Image" when ActiveImageChatViewModel != null:
                        ActiveImageChatViewModel.IsModelLoading = true;
                        ActiveImageChatViewModel.LoadingModelName = name;
                        break;
                    case "Video" when ActiveVideoChatViewModel != null:
                        ActiveVideoChatViewModel.IsModelLoading = true;
                        ActiveVideoChatViewModel.LoadingModelName = name;
                        break;
                    default:
                        if (ActiveChatViewModel != null)
                        {
                            ActiveChatViewModel.IsModelLoading = true;
                            ActiveChatViewModel.LoadingModelName = name;
                        }
                        break;
                }
            });

        // Completion is not routed by tab. Every existing view model has its loading flag and name
        // cleared, so the indicator ends even if the user switched tabs during the load.
        inferenceService.ModelLoadingCompleted += () =>
            _dispatcher.BeginInvoke(() =>
            {
                if (ActiveChatViewModel != null)
                {
                    ActiveChatViewModel.IsModelLoading = false;
                    ActiveChatViewModel.LoadingModelName = string.Empty;
                }
                if (ActiveCodeChatViewModel != null)
                {
                    ActiveCodeChatViewModel.IsModelLoading = false;
                    ActiveCodeChatViewModel.LoadingModelName = string.Empty;
                }
                if (ActiveImageChatViewModel != null)
                {
                    ActiveImageChatViewModel.IsModelLoading = false;
                    ActiveImageChatViewModel.LoadingModelName = string.Empty;
                }
                if (ActiveVideoChatViewModel != null)
                {
                    ActiveVideoChatViewModel.IsModelLoading = false;
                    ActiveVideoChatViewModel.LoadingModelName = string.Empty;
                }
            });

        // Load failures are shown as an error toast on the UI thread.
        inferenceService.ModelLoadFailed += (message) =>
            _dispatcher.BeginInvoke(() => Toast.ShowToast(message, ToastLevel.Error));

        // Image generation service events → ImageChatViewModel
        imageGenerationService.ModelLoadingStarted += (name) =>
            _dispatcher.BeginInvoke(() =>
            {
                // Image generation model loads touch only the image view model, whichever tab is
                // active.
                if (ActiveImageChatViewModel != null)
                {
                    ActiveImageChatViewModel.IsModelLoading = true;
                    ActiveImageChatViewModel.LoadingModelName = name;
                }
            });

        imageGenerationService.ModelLoadingCompleted += () =>
            _dispatcher.BeginInvoke(() =>
            {
                if (ActiveImageChatViewModel != null)
                {
                    ActiveImageChatViewModel.IsModelLoading = false;
                    ActiveImageChatViewModel.LoadingModelName = string.Empty;
                }
            });

        imageGenerationService.ModelLoadFailed += (message) =>
            _dispatcher.BeginInvoke(() => Toast.ShowToast(message, ToastLevel.Error));

        // Video generation service events → VideoChatViewModel
        videoGenerationService.ModelLoadingStarted += (name) =>
            _dispatcher.BeginInvoke(() =>
            {
                // Video generation model loads touch only the video view model, whichever tab is
                // active.
                if (ActiveVideoChatViewModel != null)
                {
                    ActiveVideoChatViewModel.IsModelLoading = true;
                    ActiveVideoChatViewModel.LoadingModelName = name;
                }
            });

        videoGenerationService.ModelLoadingCompleted += () =>
            _dispatcher.BeginInvoke(() =>
            {
                if (ActiveVideoChatViewModel != null)
                {
                    ActiveVideoChatViewModel.IsModelLoading = false;
                    ActiveVideoChatViewModel.LoadingModelName = string.Empty;
                }
            });

        videoGenerationService.ModelLoadFailed += (message) =>
            _dispatcher.BeginInvoke(() => Toast.ShowToast(message, ToastLevel.Error));
    }

    /// <summary>
    /// A downloaded model is assigned to the tab the browser was opened for, whatever purpose it
    /// was stored with.
    /// </summary>
    private void OnHuggingFaceModelDownloaded(LocalModel model)
    {
        // Determine category ensuring ModelPurpose always matches the source tab
        var purpose = HuggingFaceBrowserViewModel.TabContext switch
        {
            "Code" => ModelPurpose.Code,
            "Image" => ModelPurpose.Image,
            "Video" => ModelPurpose.Video,
            _ => ModelPurpose.Chat,
        };

        // Sync ModelPurpose to DB to ensure it's correctly categorized at download target even if not matching extension
        if (model.ModelPurpose != purpose)
        {
            // The purpose is corrected on the in-memory model at once and written to the store
            // without awaiting, so this handler does not wait for the update.
            model.ModelPurpose = purpose;
            _ = _modelManager.UpdateModelPurposeAsync(model.Id, purpose);
        }

        // Adding to Models raises its CollectionChanged event. Once InitializeAsync has hooked
        // that event, every tab's available models are re-synced, so the new model is in its tab's
        // list before it is made current below.
        ModelSelectorViewModel?.Models.Add(model);
        ModelSelectorViewModel.SelectedModel = model;

        // The model becomes the current model of the tab matching its purpose; Chat covers the
        // default case.
        switch (purpose)
        {
            case ModelPurpose.Code when ActiveCodeChatViewModel != null: ActiveCodeChatViewModel.CurrentModel = model; break;
            case ModelPurpose.Image when ActiveImageChatViewModel != null: ActiveImageChatViewModel.CurrentModel = model; break;
            case ModelPurpose.Video when ActiveVideoChatViewModel != null: ActiveVideoChatViewModel.CurrentModel = model; break;
            default: if (ActiveChatViewModel != null) ActiveChatViewModel.CurrentModel = model; break;
        }

        Toast.ShowToast($"Downloaded: {model.Name}", ToastLevel.Success);
    }
    /// <summary>
    /// Called when the chat view model saves a new conversation. It goes to the front of the full
    /// list and is then selected with the change handler suppressed, because the chat view model
    /// already shows it.
    /// </summary>
    private void OnConversationCreated(Conversation conversation)
    {
        _allConversations.Insert(0, conversation);
        RefreshConversationList();

        _suppressConversationChange = true;
        SelectedConversation = conversation;
        _suppressConversationChange = false;
    }

    /// <summary>
    /// Updates the title on the shared object in the full list and refreshes, which re-sorts and
    /// re-applies the search. An unknown id is ignored.
    /// </summary>
    private void OnConversationTitleUpdated(Guid conversationId, string newTitle)
    {
        var conv = _allConversations.FirstOrDefault(c => c.Id == conversationId);
        if (conv != null)
        {
            conv.Title = newTitle;
            RefreshConversationList();
        }
    }

    // ── Code tab command handlers ──────────────────────────────

    private void OnCodeConversationCreated(Conversation conversation)
    {
        // Same flow as the chat tab: front of the full code list, refresh, then select it without
        // triggering a reload.
        _allCodeConversations.Insert(0, conversation);
        RefreshCodeConversationList();

        _suppressCodeConversationChange = true;
        SelectedCodeConversation = conversation;
        _suppressCodeConversationChange = false;
    }

    private void OnCodeConversationTitleUpdated(Guid conversationId, string newTitle)
    {
        var conv = _allCodeConversations.FirstOrDefault(c => c.Id == conversationId);
        if (conv != null)
        {
            conv.Title = newTitle;
            RefreshCodeConversationList();
        }
    }

    /// <summary>
    /// Starts a blank code session with the first model in the code tab's list, or no model when
    /// that list is empty, and marks the tab active.
    /// </summary>
    [RelayCommand]
    private void NewCodeConversation()
    {
        var firstModel = ActiveCodeChatViewModel?.AvailableModels.FirstOrDefault();
        ActiveCodeChatViewModel?.PrepareNewConversation(firstModel?.Id);
        HasActiveCodeConversation = true;

        // Clearing the selection with the flag set keeps the change handler from setting
        // HasActiveCodeConversation back to false right after it was set above.
        _suppressCodeConversationChange = true;
        SelectedCodeConversation = null;
        _suppressCodeConversationChange = false;
    }

    /// <summary>
    /// Deletes from the store first, then from the full list. If the deleted conversation was open,
    /// the first conversation left in the filtered list is opened instead; when none is left, the
    /// tab becomes inactive. A null argument does nothing.
    /// </summary>
    [RelayCommand]
    private async Task DeleteCodeConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        await _codeChatService.DeleteConversationAsync(conversation.Id);
        // Read before the refresh, because the refresh sets the selection to null once the
        // conversation is gone from the list.
        var wasOpen = SelectedCodeConversation?.Id == conversation.Id;
        _allCodeConversations.Remove(conversation);
        RefreshCodeConversationList();

        if (wasOpen)
        {
            SelectedCodeConversation = CodeConversations.FirstOrDefault();
            if (SelectedCodeConversation != null)
                ActiveCodeChatViewModel?.LoadConversation(SelectedCodeConversation);
            else
                HasActiveCodeConversation = false;
        }

        Toast.ShowToast("Code conversation deleted", ToastLevel.Info);
    }

    /// <summary>
    /// Rebuilds CodeConversations from _allCodeConversations in this order: filter mode, then
    /// case-insensitive title search, then pinned first and newest first.
    /// </summary>
    private void RefreshCodeConversationList()
    {
        IEnumerable<Conversation> filtered = _allCodeConversations;

        filtered = CodeFilterMode switch
        {
            "Archived" => filtered.Where(c => c.IsArchived),
            "All" => filtered,
            _ => filtered.Where(c => !c.IsArchived),
        };

        // Code search matches titles only and applies from the first non-blank character. The chat
        // search differs: it also searches messages once the text reaches three characters.
        if (!string.IsNullOrWhiteSpace(CodeSearchText))
        {
            filtered = filtered.Where(c =>
                c.Title.Contains(CodeSearchText, StringComparison.OrdinalIgnoreCase));
        }

        // Sorting a bool descending puts true first. Example: a pinned conversation updated last
        // week is listed above an unpinned one updated today. Among pinned ones, the latest
        // UpdatedAt comes first.
        var ordered = filtered
            .OrderByDescending(c => c.IsPinned)
            .ThenByDescending(c => c.UpdatedAt)
            .ToList();

        // Clearing a bound collection makes the list control drop its selection. The flag keeps
        // that change, and the restore below, from reloading the conversation.
        _suppressCodeConversationChange = true;

        var currentSelection = SelectedCodeConversation;
        CodeConversations.Clear();
        foreach (var conv in ordered)
            CodeConversations.Add(conv);

        // The selection is put back by Id. If the filter or search now hides it, it becomes null
        // while the flag is still set, so the tab keeps showing that conversation and stays
        // active.
        if (currentSelection != null)
        {
            SelectedCodeConversation = ordered
                .FirstOrDefault(c => c.Id == currentSelection.Id);
        }

        _suppressCodeConversationChange = false;
    }

    // ── Image tab command handlers ──────────────────────────────

    private void OnImageConversationCreated(Conversation conversation)
    {
        // Mirrors the code tab: the new image conversation goes first in its full list and is
        // selected without a reload.
        _allImageConversations.Insert(0, conversation);
        RefreshImageConversationList();

        _suppressImageConversationChange = true;
        SelectedImageConversation = conversation;
        _suppressImageConversationChange = false;
    }

    private void OnImageConversationTitleUpdated(Guid conversationId, string newTitle)
    {
        var conv = _allImageConversations.FirstOrDefault(c => c.Id == conversationId);
        if (conv != null)
        {
            conv.Title = newTitle;
            RefreshImageConversationList();
        }
    }

    /// <summary>
    /// Same as NewCodeConversation for the image tab, using the first image model available.
    /// </summary>
    [RelayCommand]
    private void NewImageConversation()
    {
        var firstModel = ActiveImageChatViewModel?.AvailableModels.FirstOrDefault();
        ActiveImageChatViewModel?.PrepareNewConversation(firstModel?.Id);
        HasActiveImageConversation = true;

        _suppressImageConversationChange = true;
        SelectedImageConversation = null;
        _suppressImageConversationChange = false;
    }

    /// <summary>
    /// Same delete flow as the code tab, using the image chat service and the image lists.
    /// </summary>
    [RelayCommand]
    private async Task DeleteImageConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        await _imageChatService.DeleteConversationAsync(conversation.Id);
        var wasOpen = SelectedImageConversation?.Id == conversation.Id;
        _allImageConversations.Remove(conversation);
        RefreshImageConversationList();

        if (wasOpen)
        {
            SelectedImageConversation = ImageConversations.FirstOrDefault();
            if (SelectedImageConversation != null)
                ActiveImageChatViewModel?.LoadConversation(SelectedImageConversation);
            else
                HasActiveImageConversation = false;
        }

        Toast.ShowToast("Image conversation deleted", ToastLevel.Info);
    }

    /// <summary>
    /// Same filter, search, sort and selection-restore rules as RefreshCodeConversationList,
    /// applied to the image lists.
    /// </summary>
    private void RefreshImageConversationList()
    {
        IEnumerable<Conversation> filtered = _allImageConversations;

        filtered = ImageFilterMode switch
        {
            "Archived" => filtered.Where(c => c.IsArchived),
            "All" => filtered,
            _ => filtered.Where(c => !c.IsArchived),
        };

        if (!string.IsNullOrWhiteSpace(ImageSearchText))
        {
            filtered = filtered.Where(c =>
                c.Title.Contains(ImageSearchText, StringComparison.OrdinalIgnoreCase));
        }

        var ordered = filtered
            .OrderByDescending(c => c.IsPinned)
            .ThenByDescending(c => c.UpdatedAt)
            .ToList();

        _suppressImageConversationChange = true;

        var currentSelection = SelectedImageConversation;
        ImageConversations.Clear();
        foreach (var conv in ordered)
            ImageConversations.Add(conv);

        if (currentSelection != null)
        {
            SelectedImageConversation = ordered
                .FirstOrDefault(c => c.Id == currentSelection.Id);
        }

        _suppressImageConversationChange = false;
    }

    // ── Video tab command handlers ──────────────────────────────

    private void OnVideoConversationCreated(Conversation conversation)
    {
        // Mirrors the code tab for a new video conversation.
        _allVideoConversations.Insert(0, conversation);
        RefreshVideoConversationList();

        _suppressVideoConversationChange = true;
        SelectedVideoConversation = conversation;
        _suppressVideoConversationChange = false;
    }

    private void OnVideoConversationTitleUpdated(Guid conversationId, string newTitle)
    {
        var conv = _allVideoConversations.FirstOrDefault(c => c.Id == conversationId);
        if (conv != null)
        {
            conv.Title = newTitle;
            RefreshVideoConversationList();
        }
    }

    /// <summary>
    /// Same as NewCodeConversation for the video tab, using the first video model available.
    /// </summary>
    [RelayCommand]
    private void NewVideoConversation()
    {
        var firstModel = ActiveVideoChatViewModel?.AvailableModels.FirstOrDefault();
        ActiveVideoChatViewModel?.PrepareNewConversation(firstModel?.Id);
        HasActiveVideoConversation = true;

        _suppressVideoConversationChange = true;
        SelectedVideoConversation = null;
        _suppressVideoConversationChange = false;
    }

    /// <summary>
    /// Same delete flow as the code tab, using the video chat service and the video lists.
    /// </summary>
    [RelayCommand]
    private async Task DeleteVideoConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        await _videoChatService.DeleteConversationAsync(conversation.Id);
        var wasOpen = SelectedVideoConversation?.Id == conversation.Id;
        _allVideoConversations.Remove(conversation);
        RefreshVideoConversationList();

        if (wasOpen)
        {
            SelectedVideoConversation = VideoConversations.FirstOrDefault();
            if (SelectedVideoConversation != null)
                ActiveVideoChatViewModel?.LoadConversation(SelectedVideoConversation);
            else
                HasActiveVideoConversation = false;
        }

        Toast.ShowToast("Video conversation deleted", ToastLevel.Info);
    }

    /// <summary>
    /// Same filter, search, sort and selection-restore rules as RefreshCodeConversationList,
    /// applied to the video lists.
    /// </summary>
    private void RefreshVideoConversationList()
    {
        IEnumerable<Conversation> filtered = _allVideoConversations;

        filtered = VideoFilterMode switch
        {
            "Archived" => filtered.Where(c => c.IsArchived),
            "All" => filtered,
            _ => filtered.Where(c => !c.IsArchived),
        };

        if (!string.IsNullOrWhiteSpace(VideoSearchText))
        {
            filtered = filtered.Where(c =>
                c.Title.Contains(VideoSearchText, StringComparison.OrdinalIgnoreCase));
        }

        var ordered = filtered
            .OrderByDescending(c => c.IsPinned)
            .ThenByDescending(c => c.UpdatedAt)
            .ToList();

        _suppressVideoConversationChange = true;

        var currentSelection = SelectedVideoConversation;
        VideoConversations.Clear();
        foreach (var conv in ordered)
            VideoConversations.Add(conv);

        if (currentSelection != null)
        {
            SelectedVideoConversation = ordered
                .FirstOrDefault(c => c.Id == currentSelection.Id);
        }

        _suppressVideoConversationChange = false;
    }

    /// <summary>
    /// Rebuilds the image tab's model list from the selector's shared Models, keeping only
    /// image-purpose models. Does nothing if either view model is missing.
    /// </summary>
    private void SyncModelsToImage()
    {
        if (ActiveImageChatViewModel == null || ModelSelectorViewModel == null) return;

        ActiveImageChatViewModel.AvailableModels.Clear();
        foreach (var model in ModelSelectorViewModel.Models.Where(m => m.ModelPurpose == ModelPurpose.Image))
            ActiveImageChatViewModel.AvailableModels.Add(model);
    }

    /// <summary>
    /// Same rebuild for the video tab, keeping only video-purpose models.
    /// </summary>
    private void SyncModelsToVideo()
    {
        if (ActiveVideoChatViewModel == null || ModelSelectorViewModel == null) return;

        ActiveVideoChatViewModel.AvailableModels.Clear();
        foreach (var model in ModelSelectorViewModel.Models.Where(m => m.ModelPurpose == ModelPurpose.Video))
            ActiveVideoChatViewModel.AvailableModels.Add(model);
    }

    /// <summary>
    /// Same rebuild for the code tab, keeping only code-purpose models.
    /// </summary>
    private void SyncModelsToCode()
    {
        if (ActiveCodeChatViewModel == null || ModelSelectorViewModel == null) return;

        ActiveCodeChatViewModel.AvailableModels.Clear();
        foreach (var model in ModelSelectorViewModel.Models.Where(m => m.ModelPurpose == ModelPurpose.Code))
            ActiveCodeChatViewModel.AvailableModels.Add(model);
    }

    /// <summary>
    /// Picks a model file for the active tab, imports it with that tab's purpose and makes it
    /// current there. Cancelling the dialog, or an import that adds nothing to Models, ends the
    /// command without a toast.
    /// </summary>
    [RelayCommand]
    private async Task ImportModelForTabAsync()
    {
        var purpose = ActiveNavTab switch
        {
            "Code" => ModelPurpose.Code,
            "Image" => ModelPurpose.Image,
            "Video" => ModelPurpose.Video,
            _ => ModelPurpose.Chat,
        };

        // Image and video tabs accept .gguf and .safetensors; Chat and Code accept .gguf. Both
        // filters offer an all-files choice.
        var filter = purpose is ModelPurpose.Image or ModelPurpose.Video
            ? "Model Files (*.gguf;*.safetensors)|*.gguf;*.safetensors|All Files (*.*)|*.*"
            : "GGUF Files (*.gguf)|*.gguf|All Files (*.*)|*.*";
        var dialog = new OpenFileDialog
        {
            Filter = filter,
            Title = "Import model",
        };

        if (dialog.ShowDialog() != true)
            return;

        // Success is judged by Models growing, and the imported model is taken to be its last
        // entry. Example: 5 models before and 6 after selects Models[5]. Still 5 means nothing was
        // added, so the command returns.
        var countBefore = ModelSelectorViewModel.Models.Count;
        await ModelSelectorViewModel.ImportFromPathAsync(dialog.FileName, purpose);
        if (ModelSelectorViewModel.Models.Count <= countBefore)
            return;

        var importedModel = ModelSelectorViewModel.Models.Last();

        switch (purpose)
        {
            case ModelPurpose.Code when ActiveCodeChatViewModel != null: ActiveCodeChatViewModel.CurrentModel = importedModel; break;
            case ModelPurpose.Image when ActiveImageChatViewModel != null: ActiveImageChatViewModel.CurrentModel = importedModel; break;
            case ModelPurpose.Video when ActiveVideoChatViewModel != null: ActiveVideoChatViewModel.CurrentModel = importedModel; break;
            default: if (ActiveChatViewModel != null) ActiveChatViewModel.CurrentModel = importedModel; break;
        }

        Toast.ShowToast($"Imported: {importedModel.Name}", ToastLevel.Success);
    }

    [RelayCommand]
    private void AddModelForTab()
    {
        HuggingFaceBrowserRequested?.Invoke();
    }

    /// <summary>
    /// A non-null result shows the new version in a toast and raises UpdateAvailableRequested. A
    /// null result means the app is current. Any exception from the check becomes a warning toast.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var update = await _updateService.CheckForUpdateAsync();
            if (update != null)
            {
                Toast.ShowToast($"Update available: v{update.LatestVersion}", ToastLevel.Info);
                UpdateAvailableRequested?.Invoke(update);
            }
            else
            {
                Toast.ShowToast("You are running the latest version", ToastLevel.Success);
            }
        }
        catch (Exception)
        {
            Toast.ShowToast("Could not check for updates", ToastLevel.Warning);
        }
    }

    [RelayCommand]
    private void ActivateLicense()
    {
        ActivateLicenseRequested?.Invoke();
    }

    [RelayCommand]
    private void ShowAbout()
    {
        AboutRequested?.Invoke();
    }

    /// <summary>
    /// A null parameter selects Chat. The side effects live in OnActiveNavTabChanged.
    /// </summary>
    [RelayCommand]
    private void SetNavTab(string? tab)
    {
        ActiveNavTab = tab ?? "Chat";
    }

    /// <summary>
    /// The generated setter calls this only when the tab actually changes. The new-session label
    /// follows the tab, and a Chat, Code, Image or Video tab with no active session gets a fresh
    /// blank one.
    /// </summary>
    partial void OnActiveNavTabChanged(string value)
    {
        NewSessionLabel = value switch
        {
            "Code" => "_New Code Session",
            "Image" => "_New Image Session",
            "Video" => "_New Video Session",
            _ => "_New Chat",
        };

        switch (value)
        {
            case "Chat" when !HasActiveConversation:
                NewConversation();
                break;
            case "Image" when !HasActiveImageConversation:
                NewImageConversation();
                break;
            case "Code" when !HasActiveCodeConversation:
                NewCodeConversation();
                break;
            case "Video" when !HasActiveVideoConversation:
                NewVideoConversation();
                break;
        }
    }

    /// <summary>
    /// Sends the request to the active tab's new-session method. Any tab name other than Code,
    /// Image or Video starts a chat.
    /// </summary>
    [RelayCommand]
    private void NewSession()
    {
        switch (ActiveNavTab)
        {
            case "Code":
                NewCodeConversation();
                break;
            case "Image":
                NewImageConversation();
                break;
            case "Video":
                NewVideoConversation();
                break;
            default:
                NewConversation();
                break;
        }
    }

    [RelayCommand]
    private void OpenHuggingFaceBrowser()
    {
        HuggingFaceBrowserRequested?.Invoke();
    }

    /// <summary>
    /// Closes settings and prepares a blank chat with the selector's current model and the system
    /// prompt for the chat view model's selected persona name. Example: "Coder" passes the coder
    /// prompt; "No Persona" or a name not in PersonaDefinitions passes null.
    /// </summary>
    [RelayCommand]
    private void NewConversation()
    {
        IsSettingsOpen = false;
        var personaName = ActiveChatViewModel?.SelectedPersonaName ?? "No Persona";
        PersonaDefinitions.TryGetValue(personaName, out var systemPrompt);
        var selectedModelId = ModelSelectorViewModel?.SelectedModel?.Id;

        ActiveChatViewModel?.PrepareNewConversation(selectedModelId, systemPrompt);
        HasActiveConversation = true;

        _suppressConversationChange = true;
        SelectedConversation = null;
        _suppressConversationChange = false;
    }

    /// <summary>
    /// Picking a persona starts a new chat at once with that persona's prompt and id. A null
    /// persona gives a chat with neither.
    /// </summary>
    private void OnPersonaSelected(Persona? persona)
    {
        var selectedModelId = ModelSelectorViewModel?.SelectedModel?.Id;
        var systemPrompt = persona?.SystemPrompt;
        ActiveChatViewModel?.PrepareNewConversation(selectedModelId, systemPrompt, persona?.Id);
        HasActiveConversation = true;

        _suppressConversationChange = true;
        SelectedConversation = null;
        _suppressConversationChange = false;
    }

    /// <summary>Opens the persona picker; its list is reloaded as it opens.</summary>
    [RelayCommand]
    private void ShowPersonaSelector() => PersonaSelectorViewModel?.Show();

    [RelayCommand]
    private void NewPersona() => PersonaEditorViewModel?.ShowCreate();

    /// <summary>
    /// A null persona is ignored.
    /// </summary>
    [RelayCommand]
    private void EditPersona(Persona? persona)
    {
        if (persona != null)
            PersonaEditorViewModel?.ShowEdit(persona);
    }

    /// <summary>
    /// Async void event handler, so each failure is caught here and shown as a toast instead of
    /// leaving the method. The fork goes to the front of the chat list, and its full detail is then
    /// fetched, selected and loaded.
    /// </summary>
    private async void OnForkRequested(Guid conversationId, Guid messageId)
    {
        try
        {
            var forked = await _chatService.ForkConversationAsync(conversationId, messageId);
            _allConversations.Insert(0, forked);
            RefreshConversationList();

            // If the detail cannot be found, the fork stays in the list unselected and the success
            // toast still shows.
            var detail = await _chatService.GetConversationAsync(forked.Id);
            if (detail != null)
            {
                SelectedConversation = detail;
                ActiveChatViewModel?.LoadConversation(detail);
                HasActiveConversation = true;
            }

            Toast.ShowToast("Conversation forked", ToastLevel.Success);
        }
        catch (Exception ex)
        {
            Toast.ShowToast($"Fork failed: {ex.Message}", ToastLevel.Error);
        }
    }

    /// <summary>
    /// Must be awaited once after construction, on the UI thread. Conversations and tags load
    /// first, then models, before the per-tab sync and model event hooks. Calling this again would
    /// add those model handlers a second time.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadConversationsAsync();
        await LoadTagsAsync();

        if (ModelSelectorViewModel != null)
        {
            await ModelSelectorViewModel.LoadModelsCommand.ExecuteAsync(null);
            // If the selector has nothing selected after loading, the most recently used model is
            // chosen, or the first model when none has a LastUsed date. Example: models used
            // yesterday and last week plus one never used: yesterday's is picked.
            if (ModelSelectorViewModel.SelectedModel == null && ModelSelectorViewModel.Models.Count > 0)
            {
                var defaultModel = ModelSelectorViewModel.Models
                    .Where(m => m.LastUsed.HasValue)
                    .OrderByDescending(m => m.LastUsed)
                    .FirstOrDefault()
                    ?? ModelSelectorViewModel.Models[0];
                ModelSelectorViewModel.SelectedModel = defaultModel;
            }

            // The per-tab model lists are filled now. The CollectionChanged handler below refills
            // them on each later change to Models.
            SyncModelsToChat();
            SyncModelsToCode();
            SyncModelsToImage();
            SyncModelsToVideo();

            // Only the chat tab follows the selector's selection. A null selection leaves its
            // current model as it is.
            ModelSelectorViewModel.ModelSelectionChanged += (model) =>
            {
                if (ActiveChatViewModel != null && model != null)
                {
                    ActiveChatViewModel.CurrentModel = model;
                }
            };

            ModelSelectorViewModel.Models.CollectionChanged += (_, _) =>
            {
                SyncModelsToChat();
                SyncModelsToCode();
                SyncModelsToImage();
                SyncModelsToVideo();
            };
        }

        PersonaSelectorViewModel?.LoadPersonasCommand.Execute(null);

        if (SettingsViewModel != null)
        {
            await SettingsViewModel.LoadAsync();
        }

        UpdateAccessStatus();
        // ??= keeps a second call from creating a second timer. The timer ticks at background
        // priority on the captured dispatcher.
        _accessStatusTimer ??= new DispatcherTimer(
            TimeSpan.FromMinutes(15),
            DispatcherPriority.Background,
            (_, _) => UpdateAccessStatus(),
            _dispatcher);

        // Gives the chat tab a blank session when loading left nothing active.
        if (!HasActiveConversation)
        {
            NewConversation();
        }
    }

    /// <summary>
    /// Copies the gate's current state into the two bound properties. Called on start, on each
    /// Changed event and on each timer tick.
    /// </summary>
    public void UpdateAccessStatus()
    {
        var state = AccessGate.Current;
        IsReadOnly = state.IsReadOnly;
        AccessStatusText = state.StatusText;
    }

    /// <summary>
    /// Resets every tab after all data was deleted: full and visible lists, selections, active
    /// flags and tag list, then reloads models and personas.
    /// </summary>
    private async Task OnAllDataDeletedAsync()
    {
        // Clear all collections
        _allConversations.Clear();
        _allCodeConversations.Clear();
        _allImageConversations.Clear();
        _allVideoConversations.Clear();
        Conversations.Clear();
        CodeConversations.Clear();
        ImageConversations.Clear();
        VideoConversations.Clear();

        // Clear selection
        SelectedConversation = null;
        // These selections are cleared without the suppress flags, so their change handlers run
        // and also mark the tabs inactive.
        SelectedCodeConversation = null;
        SelectedImageConversation = null;
        SelectedVideoConversation = null;

        // Clear active view models
        HasActiveConversation = false;
        HasActiveCodeConversation = false;
        HasActiveImageConversation = false;
        HasActiveVideoConversation = false;

        // Reset active view models
        ActiveChatViewModel?.PrepareNewConversation(null, null);
        // Like the chat view model above, each of these is handed a blank session with no model.
        ActiveCodeChatViewModel?.PrepareNewConversation(null);
        ActiveImageChatViewModel?.PrepareNewConversation(null);
        ActiveVideoChatViewModel?.PrepareNewConversation(null);

        // Clear tags
        Tags.Clear();

        // Reload available models (should be empty now)
        if (ModelSelectorViewModel != null)
        {
            // If InitializeAsync has hooked Models.CollectionChanged, changes from this reload
            // re-sync each tab's model list.
            await ModelSelectorViewModel.LoadModelsCommand.ExecuteAsync(null);
        }

        // Reset personas
        if (PersonaSelectorViewModel != null)
        {
            PersonaSelectorViewModel.LoadPersonasCommand.Execute(null);
        }

        Toast.ShowToast("All data deleted", ToastLevel.Info);
    }

    /// <summary>
    /// Fetches all conversations once through the chat service, splits them by ConversationType
    /// into the four full lists, replacing what was there, then rebuilds all four visible lists.
    /// </summary>
    [RelayCommand]
    private async Task LoadConversationsAsync()
    {
        var conversations = await _chatService.GetConversationsAsync();
        // A conversation whose type is none of these four goes into no list.
        _allConversations = conversations.Where(c => c.ConversationType == ConversationType.Chat).ToList();
        _allCodeConversations = conversations.Where(c => c.ConversationType == ConversationType.Code).ToList();
        _allImageConversations = conversations.Where(c => c.ConversationType == ConversationType.Image).ToList();
        _allVideoConversations = conversations.Where(c => c.ConversationType == ConversationType.Video).ToList();
        RefreshConversationList();
        RefreshCodeConversationList();
        RefreshImageConversationList();
        RefreshVideoConversationList();
    }

    /// <summary>
    /// Only opens the confirmation. Nothing is deleted until ConfirmDeleteConversationAsync runs.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteConversation(Conversation? conversation)
    {
        if (conversation == null) return;

        ConversationToDelete = conversation;
        IsDeleteConfirmVisible = true;
    }

    /// <summary>
    /// The pending conversation is taken and the dialog closed before any await. A second confirm
    /// while the delete runs then finds nothing pending and returns.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteConversationAsync()
    {
        if (ConversationToDelete == null)
            return;

        var conversation = ConversationToDelete;
        IsDeleteConfirmVisible = false;
        ConversationToDelete = null;

        await _chatService.DeleteConversationAsync(conversation.Id);
        // Read before the refresh, because the refresh sets the selection to null once the
        // conversation is no longer in the list.
        var wasOpen = SelectedConversation?.Id == conversation.Id;
        _allConversations.Remove(conversation);
        // Awaited, so a message search in the refresh has finished before the next one is picked.
        await RefreshConversationListAsync();

        if (wasOpen)
        {
            // The replacement is the top of the refreshed, filtered list: a pinned conversation if
            // any, otherwise the most recently updated one.
            SelectedConversation = Conversations.FirstOrDefault();
            if (SelectedConversation != null)
            {
                ActiveChatViewModel?.LoadConversation(SelectedConversation);
            }
            else
            {
                HasActiveConversation = false;
            }
        }

        Toast.ShowToast("Conversation deleted", ToastLevel.Info);
    }

    [RelayCommand]
    private void CancelDeleteConversation()
    {
        IsDeleteConfirmVisible = false;
        ConversationToDelete = null;
    }

    /// <summary>
    /// Opens the rename dialog pre-filled with the current title. A null argument does nothing.
    /// </summary>
    [RelayCommand]
    private void RenameConversation(Conversation? conversation)
    {
        if (conversation == null) return;

        ConversationToRename = conversation;
        RenameText = conversation.Title;
        IsRenameDialogVisible = true;
    }

    [RelayCommand]
    private async Task ConfirmRenameConversationAsync()
    {
        // A blank or whitespace-only name leaves the dialog open and changes nothing.
        if (ConversationToRename == null || string.IsNullOrWhiteSpace(RenameText))
            return;

        var newTitle = RenameText.Trim();
        var conversation = ConversationToRename;

        // The store is updated through the service for the conversation's own tab first. If that
        // throws, the in-memory title and the open dialog stay as they were.
        switch (conversation.ConversationType)
        {
            case ConversationType.Code:
                await _codeChatService.RenameConversationAsync(conversation.Id, newTitle);
                break;
            case ConversationType.Image:
                await _imageChatService.RenameConversationAsync(conversation.Id, newTitle);
                break;
            case ConversationType.Video:
                await _videoChatService.RenameConversationAsync(conversation.Id, newTitle);
                break;
            default:
                await _chatService.RenameConversationAsync(conversation.Id, newTitle);
                break;
        }

        conversation.Title = newTitle;
        IsRenameDialogVisible = false;
        ConversationToRename = null;
        RenameText = string.Empty;

        // Only the list for the conversation's own tab is rebuilt, which re-sorts it and
        // re-applies that tab's search.
        switch (conversation.ConversationType)
        {
            case ConversationType.Code:
                RefreshCodeConversationList();
                break;
            case ConversationType.Image:
                RefreshImageConversationList();
                break;
            case ConversationType.Video:
                RefreshVideoConversationList();
                break;
            default:
                RefreshConversationList();
                break;
        }

        Toast.ShowToast("Conversation renamed", ToastLevel.Success);
    }

    [RelayCommand]
    private void CancelRenameConversation()
    {
        IsRenameDialogVisible = false;
        ConversationToRename = null;
        RenameText = string.Empty;
    }

    /// <summary>
    /// Toggles the pin in the store and re-sorts the chat list. The toast reads IsPinned from the
    /// passed object after the toggle.
    /// </summary>
    [RelayCommand]
    private async Task PinConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        await _chatService.TogglePinAsync(conversation.Id);
        RefreshConversationList();
        Toast.ShowToast(
            conversation.IsPinned ? "Conversation pinned" : "Conversation unpinned",
            ToastLevel.Info);
    }

    /// <summary>
    /// Toggles archiving in the store. In the default filter mode, an archived conversation drops
    /// out of the list on the refresh.
    /// </summary>
    [RelayCommand]
    private async Task ArchiveConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        await _chatService.ToggleArchiveAsync(conversation.Id);
        RefreshConversationList();
        Toast.ShowToast(
            conversation.IsArchived ? "Conversation archived" : "Conversation unarchived",
            ToastLevel.Info);
    }

    /// <summary>
    /// Pin and archive for the code, image and video tabs follow the same pattern through their own
    /// services and refreshes.
    /// </summary>
    [RelayCommand]
    private async Task PinCodeConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;
        await _codeChatService.TogglePinAsync(conversation.Id);
        RefreshCodeConversationList();
        Toast.ShowToast(
            conversation.IsPinned ? "Conversation pinned" : "Conversation unpinned",
            ToastLevel.Info);
    }

    [RelayCommand]
    private async Task PinImageConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;
        await _imageChatService.TogglePinAsync(conversation.Id);
        RefreshImageConversationList();
        Toast.ShowToast(
            conversation.IsPinned ? "Conversation pinned" : "Conversation unpinned",
            ToastLevel.Info);
    }

    [RelayCommand]
    private async Task PinVideoConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;
        await _videoChatService.TogglePinAsync(conversation.Id);
        RefreshVideoConversationList();
        Toast.ShowToast(
            conversation.IsPinned ? "Conversation pinned" : "Conversation unpinned",
            ToastLevel.Info);
    }

    /// <summary>
    /// A null parameter means Recent. Changing the mode refreshes the list through
    /// OnChatFilterModeChanged.
    /// </summary>
    [RelayCommand]
    private void SetChatFilterMode(string? mode)
    {
        ChatFilterMode = mode ?? "Recent";
    }

    [RelayCommand]
    private void SetCodeFilterMode(string? mode)
    {
        CodeFilterMode = mode ?? "Recent";
    }

    [RelayCommand]
    private void SetImageFilterMode(string? mode)
    {
        ImageFilterMode = mode ?? "Recent";
    }

    [RelayCommand]
    private void SetVideoFilterMode(string? mode)
    {
        VideoFilterMode = mode ?? "Recent";
    }

    [RelayCommand]
    private async Task ArchiveCodeConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;
        await _codeChatService.ToggleArchiveAsync(conversation.Id);
        RefreshCodeConversationList();
        Toast.ShowToast(
            conversation.IsArchived ? "Conversation archived" : "Conversation unarchived",
            ToastLevel.Info);
    }

    [RelayCommand]
    private async Task ArchiveImageConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;
        await _imageChatService.ToggleArchiveAsync(conversation.Id);
        RefreshImageConversationList();
        Toast.ShowToast(
            conversation.IsArchived ? "Conversation archived" : "Conversation unarchived",
            ToastLevel.Info);
    }

    [RelayCommand]
    private async Task ArchiveVideoConversationAsync(Conversation? conversation)
    {
        if (conversation == null) return;
        await _videoChatService.ToggleArchiveAsync(conversation.Id);
        RefreshVideoConversationList();
        Toast.ShowToast(
            conversation.IsArchived ? "Conversation archived" : "Conversation unarchived",
            ToastLevel.Info);
    }

    /// <summary>
    /// Loads the full conversation through the chat service, computes its statistics with null as
    /// the second argument, and shows the overlay titled with the conversation's name. Nothing
    /// opens if the conversation is not found.
    /// </summary>
    [RelayCommand]
    private async Task ShowConversationStatisticsAsync(Conversation? conversation)
    {
        if (conversation == null) return;
        var detail = await _chatService.GetConversationAsync(conversation.Id);
        if (detail == null) return;

        Statistics = _statisticsService.CalculateStatistics(detail, null);
        StatisticsTitle = detail.Title;
        IsStatisticsVisible = true;
    }

    [RelayCommand]
    private void CloseStatistics()
    {
        IsStatisticsVisible = false;
    }

    [RelayCommand]
    private void ToggleSettings()
    {
        IsSettingsOpen = !IsSettingsOpen;
    }

    /// <summary>
    /// Closes every overlay and dialog, drops the pending delete and rename targets, and stops a
    /// chat generation in progress.
    /// </summary>
    [RelayCommand]
    private void CloseOverlays()
    {
        IsSettingsOpen = false;
        IsDeleteConfirmVisible = false;
        IsRenameDialogVisible = false;
        IsStatisticsVisible = false;
        ConversationToDelete = null;
        ConversationToRename = null;
        PersonaSelectorViewModel?.Hide();
        PersonaEditorViewModel?.Hide();
        HuggingFaceBrowserViewModel?.Hide();
        // Only the chat tab's generation is stopped here.
        if (ActiveChatViewModel?.IsGenerating == true)
        {
            ActiveChatViewModel.StopGenerationCommand.Execute(null);
        }
    }

    /// <summary>
    /// Reloads the full detail, suggests a file name from the sanitized title, and writes Markdown
    /// only if the user confirms the dialog. A missing conversation ends the command silently.
    /// </summary>
    [RelayCommand]
    private async Task ExportToMarkdownAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        var detail = await _chatService.GetConversationAsync(conversation.Id);
        if (detail == null) return;

        var dialog = new SaveFileDialog
        {
            Filter = "Markdown Files (*.md)|*.md",
            FileName = $"{SanitizeFileName(detail.Title)}.md",
        };

        if (dialog.ShowDialog() == true)
        {
            var content = _exportService.ExportToMarkdown(detail);
            await File.WriteAllTextAsync(dialog.FileName, content);
            Toast.ShowToast("Exported to Markdown", ToastLevel.Success);
        }
    }

    /// <summary>
    /// Same flow as the Markdown export, writing JSON.
    /// </summary>
    [RelayCommand]
    private async Task ExportToJsonAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        var detail = await _chatService.GetConversationAsync(conversation.Id);
        if (detail == null) return;

        var dialog = new SaveFileDialog
        {
            Filter = "JSON Files (*.json)|*.json",
            FileName = $"{SanitizeFileName(detail.Title)}.json",
        };

        if (dialog.ShowDialog() == true)
        {
            var content = _exportService.ExportToJson(detail);
            await File.WriteAllTextAsync(dialog.FileName, content);
            Toast.ShowToast("Exported to JSON", ToastLevel.Success);
        }
    }

    /// <summary>
    /// Same flow as the Markdown export, writing plain text.
    /// </summary>
    [RelayCommand]
    private async Task ExportToTextAsync(Conversation? conversation)
    {
        if (conversation == null) return;

        var detail = await _chatService.GetConversationAsync(conversation.Id);
        if (detail == null) return;

        var dialog = new SaveFileDialog
        {
            Filter = "Text Files (*.txt)|*.txt",
            FileName = $"{SanitizeFileName(detail.Title)}.txt",
        };

        if (dialog.ShowDialog() == true)
        {
            var content = _exportService.ExportToPlainText(detail);
            await File.WriteAllTextAsync(dialog.FileName, content);
            Toast.ShowToast("Exported to text", ToastLevel.Success);
        }
    }

    /// <summary>
    /// Exports all four tabs' conversations into one JSON file. Details are fetched one at a time
    /// through the chat service, any that come back null are left out, and the toast counts only
    /// those written.
    /// </summary>
    [RelayCommand]
    private async Task ExportAllAsync()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "JSON Files (*.json)|*.json",
            FileName = "telvizo-backup.json",
        };

        if (dialog.ShowDialog() == true)
        {
            var conversations = new List<Conversation>();
            var allConvs = _allConversations.Concat(_allCodeConversations).Concat(_allImageConversations).Concat(_allVideoConversations);
            foreach (var conv in allConvs)
            {
                var detail = await _chatService.GetConversationAsync(conv.Id);
                if (detail != null)
                    conversations.Add(detail);
            }

            var content = _exportService.ExportAllToJson(conversations);
            await File.WriteAllTextAsync(dialog.FileName, content);
            Toast.ShowToast($"Exported {conversations.Count} conversations", ToastLevel.Success);
        }
    }

    /// <summary>
    /// Imports a backup file. Each conversation is inserted at the front of the full list for its
    /// type, and unknown types go to chat. Any failure reading or parsing the file is shown as an
    /// error toast.
    /// </summary>
    [RelayCommand]
    private async Task ImportAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "JSON Files (*.json)|*.json",
            Title = "Import conversations backup",
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var json = await File.ReadAllTextAsync(dialog.FileName);
            var imported = await _exportService.ImportFromJsonAsync(json);

            foreach (var conv in imported)
            {
                switch (conv.ConversationType)
                {
                    case ConversationType.Code:
                        _allCodeConversations.Insert(0, conv);
                        break;
                    case ConversationType.Image:
                        _allImageConversations.Insert(0, conv);
                        break;
                    case ConversationType.Video:
                        _allVideoConversations.Insert(0, conv);
                        break;
                    default:
                        _allConversations.Insert(0, conv);
                        break;
                }
            }

            // Insert position does not decide what is shown, because each refresh re-sorts by pin
            // and UpdatedAt.
            RefreshConversationList();
            RefreshCodeConversationList();
            RefreshImageConversationList();
            RefreshVideoConversationList();
            Toast.ShowToast($"Imported {imported.Count} conversations", ToastLevel.Success);
        }
        catch (Exception ex)
        {
            Toast.ShowToast($"Import failed: {ex.Message}", ToastLevel.Error);
        }
    }

    /// <summary>
    /// Builds the visible chat list in this order: filter mode, search, tag filter, sort, then a
    /// swap into Conversations with the selection restored. Search text of three or more characters
    /// also matches message contents through the service; one or two characters match titles only.
    /// </summary>
    private async Task RefreshConversationListAsync()
    {
        // Cleared first, so counts from an earlier search never carry into this one, even when
        // this refresh ends early or searches titles only.
        _searchMatchCounts.Clear();

        IEnumerable<Conversation> filtered = _allConversations;

        // Apply chat-specific filter mode
        filtered = ChatFilterMode switch
        {
            "Archived" => filtered.Where(c => c.IsArchived),
            "All" => filtered,
            _ => filtered.Where(c => !c.IsArchived),
        };

        // Apply text search (chats + messages)
        if (!string.IsNullOrWhiteSpace(SearchText) && SearchText.Length > 2)
        {
            // Title matches are taken from the whole chat list and then intersected with the
            // filter-mode result below. An archived title match therefore stays hidden in Recent
            // mode.
            var titleMatches = _allConversations
                .Where(c => c.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Id)
                .ToHashSet();
            // The text as it was when this search began, compared after the await.
            var searchText = SearchText;

            try
            {
                var messageMatches = await _chatService.SearchMessagesAsync(SearchText);
                // A refresh for newer search text owns the list and the counts now.
                if (searchText != SearchText) return;
                // A conversation with a matching message counts as a hit even if its title does
                // not match, and its count is kept for GetSearchMatchCount. Example: "abc"
                // matching three messages in a conversation titled "Notes" lists it with a count
                // of 3.
                foreach (var (conv, count) in messageMatches)
                {
                    _searchMatchCounts[conv.Id] = count;
                    titleMatches.Add(conv.Id);
                }
            }
            catch { /* fall back to title-only */ }

            // If the message search threw, titleMatches still holds the title hits, so the list
            // falls back to title matching with no counts.
            filtered = filtered.Where(c => titleMatches.Contains(c.Id));
        }
        else if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // One or two non-blank characters: case-insensitive title match only, with no message
            // search.
            filtered = filtered.Where(c =>
                c.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // Apply tag filter
        if (SelectedTagFilter != null)
        {
            // Keeps conversations linked to the selected tag through their in-memory
            // ConversationTags. Only the chat list has a tag filter.
            filtered = filtered.Where(c =>
                c.ConversationTags.Any(ct => ct.TagId == SelectedTagFilter.Id));
        }

        // Sort: pinned first, then by UpdatedAt
        var ordered = filtered
            .OrderByDescending(c => c.IsPinned)
            .ThenByDescending(c => c.UpdatedAt)
            .ToList();

        // Same selection-preserving swap as RefreshCodeConversationList.
        _suppressConversationChange = true;

        var currentSelection = SelectedConversation;
        Conversations.Clear();
        foreach (var conv in ordered)
            Conversations.Add(conv);

        if (currentSelection != null)
        {
            SelectedConversation = ordered
                .FirstOrDefault(c => c.Id == currentSelection.Id);
        }

        _suppressConversationChange = false;
    }

    /// <summary>
    /// Starts the refresh without awaiting it, for synchronous callers. With short or empty search
    /// text it finishes before returning. With a message search, the list changes later, after the
    /// search returns.
    /// </summary>
    private void RefreshConversationList()
    {
        _ = RefreshConversationListAsync();
    }

    /// <summary>Returns the number of matching messages for a conversation in the current search.</summary>
    public int GetSearchMatchCount(Guid conversationId) =>
        _searchMatchCounts.TryGetValue(conversationId, out var count) ? count : 0;

    /// <summary>
    /// Loads the full conversation when the user picks one, and is skipped while the suppress flag
    /// is set. A null selection marks the tab inactive. A conversation the service cannot find
    /// leaves the tab unchanged.
    /// </summary>
    async partial void OnSelectedConversationChanged(Conversation? value)
    {
        if (_suppressConversationChange) return;

        if (value != null)
        {
            var detail = await _chatService.GetConversationAsync(value.Id);
            if (detail != null)
            {
                ActiveChatViewModel?.LoadConversation(detail);
                HasActiveConversation = true;
            }
        }
        else
        {
            HasActiveConversation = false;
        }
    }

    async partial void OnSearchTextChanged(string value)
    {
        // The refresh is awaited here, but each keystroke still starts its own refresh, and these
        // can overlap; one that finishes after newer text was typed leaves the list alone.
        await RefreshConversationListAsync();
    }

    /// <summary>
    /// Only the chat list reacts to the chat filter mode; the other tabs have their own handlers
    /// below.
    /// </summary>
    partial void OnChatFilterModeChanged(string value)
    {
        RefreshConversationList();
    }

    /// <summary>
    /// Same as the chat handler, for the code tab through the code chat service.
    /// </summary>
    async partial void OnSelectedCodeConversationChanged(Conversation? value)
    {
        if (_suppressCodeConversationChange) return;

        if (value != null)
        {
            var detail = await _codeChatService.GetConversationAsync(value.Id);
            if (detail != null)
            {
                ActiveCodeChatViewModel?.LoadConversation(detail);
                HasActiveCodeConversation = true;
            }
        }
        else
        {
            HasActiveCodeConversation = false;
        }
    }

    /// <summary>
    /// Code search rebuilds synchronously on each change, because it matches titles only.
    /// </summary>
    partial void OnCodeSearchTextChanged(string value)
    {
        RefreshCodeConversationList();
    }

    partial void OnCodeFilterModeChanged(string value)
    {
        RefreshCodeConversationList();
    }

    /// <summary>
    /// Same as the chat handler, for the image tab through the image chat service.
    /// </summary>
    async partial void OnSelectedImageConversationChanged(Conversation? value)
    {
        if (_suppressImageConversationChange) return;

        if (value != null)
        {
            var detail = await _imageChatService.GetConversationAsync(value.Id);
            if (detail != null)
            {
                ActiveImageChatViewModel?.LoadConversation(detail);
                HasActiveImageConversation = true;
            }
        }
        else
        {
            HasActiveImageConversation = false;
        }
    }

    partial void OnImageSearchTextChanged(string value)
    {
        RefreshImageConversationList();
    }

    partial void OnImageFilterModeChanged(string value)
    {
        RefreshImageConversationList();
    }

    /// <summary>
    /// Same as the chat handler, for the video tab through the video chat service.
    /// </summary>
    async partial void OnSelectedVideoConversationChanged(Conversation? value)
    {
        if (_suppressVideoConversationChange) return;

        if (value != null)
        {
            var detail = await _videoChatService.GetConversationAsync(value.Id);
            if (detail != null)
            {
                ActiveVideoChatViewModel?.LoadConversation(detail);
                HasActiveVideoConversation = true;
            }
        }
        else
        {
            HasActiveVideoConversation = false;
        }
    }

    partial void OnVideoSearchTextChanged(string value)
    {
        RefreshVideoConversationList();
    }

    partial void OnVideoFilterModeChanged(string value)
    {
        RefreshVideoConversationList();
    }

    /// <summary>
    /// Replaces the tag list with the tags from the store.
    /// </summary>
    [RelayCommand]
    private async Task LoadTagsAsync()
    {
        var tags = await _chatService.GetTagsAsync();
        Tags.Clear();
        foreach (var tag in tags)
            Tags.Add(tag);
    }

    /// <summary>
    /// Blank names are ignored, and the name is trimmed before saving.
    /// </summary>
    [RelayCommand]
    private async Task CreateTagAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        // The colour is chosen from the current tag count. Example: with 9 tags, 9 % 7 = 2 picks
        // the third colour.
        var colorIndex = Tags.Count % DefaultTagColors.Length;
        var tag = await _chatService.CreateTagAsync(name.Trim(), DefaultTagColors[colorIndex]);
        Tags.Add(tag);
        Toast.ShowToast($"Tag '{tag.Name}' created", ToastLevel.Success);
    }

    /// <summary>
    /// Removes the tag from the store and from the list. If it was the active filter, clearing the
    /// filter triggers a chat list refresh through OnSelectedTagFilterChanged.
    /// </summary>
    [RelayCommand]
    private async Task DeleteTagAsync(Tag? tag)
    {
        if (tag == null) return;

        await _chatService.DeleteTagAsync(tag.Id);
        Tags.Remove(tag);

        if (SelectedTagFilter?.Id == tag.Id)
        {
            SelectedTagFilter = null;
        }

        Toast.ShowToast($"Tag '{tag.Name}' deleted", ToastLevel.Info);
    }

    /// <summary>
    /// The tuple carries both the conversation and the tag, and the store is updated before
    /// anything in memory.
    /// </summary>
    [RelayCommand]
    private async Task AddTagToConversationAsync((Conversation Conversation, Tag Tag) args)
    {
        await _chatService.AddTagToConversationAsync(args.Conversation.Id, args.Tag.Id);
        // The link is mirrored in memory so the tag filter sees it without reloading, unless the
        // shared tracking context has already put it there. The list is not refreshed here.
        if (!args.Conversation.ConversationTags.Any(t => t.TagId == args.Tag.Id))
            args.Conversation.ConversationTags.Add(new ConversationTag
            {
                ConversationId = args.Conversation.Id,
                TagId = args.Tag.Id,
                Tag = args.Tag
            });
        Toast.ShowToast($"Tagged '{args.Tag.Name}'", ToastLevel.Success);
    }

    /// <summary>
    /// Removes the link in the store, then the first matching in-memory link, so the tag filter
    /// stops matching it. The list itself is not refreshed.
    /// </summary>
    [RelayCommand]
    private async Task RemoveTagFromConversationAsync((Conversation Conversation, Tag Tag) args)
    {
        await _chatService.RemoveTagFromConversationAsync(args.Conversation.Id, args.Tag.Id);
        var ct = args.Conversation.ConversationTags.FirstOrDefault(t => t.TagId == args.Tag.Id);
        if (ct != null)
            args.Conversation.ConversationTags.Remove(ct);
        Toast.ShowToast($"Removed tag '{args.Tag.Name}'", ToastLevel.Info);
    }

    [RelayCommand]
    private void ClearTagFilter()
    {
        SelectedTagFilter = null;
    }

    /// <summary>
    /// Any tag filter change, including clearing it, rebuilds the chat list without awaiting.
    /// </summary>
    partial void OnSelectedTagFilterChanged(Tag? value)
    {
        _ = RefreshConversationListAsync();
    }

    /// <summary>
    /// Rebuilds the chat tab's model list from the selector's Models, keeping only Chat-purpose
    /// models.
    /// </summary>
    private void SyncModelsToChat()
    {
        if (ActiveChatViewModel == null || ModelSelectorViewModel == null)
            return;

        var chatModels = ModelSelectorViewModel.Models
            .Where(m => m.ModelPurpose == ModelPurpose.Chat)
            .ToList();

        ActiveChatViewModel.AvailableModels.Clear();
        foreach (var model in chatModels)
            ActiveChatViewModel.AvailableModels.Add(model);
    }

    /// <summary>
    /// Turns a conversation title into a suggested file name by dropping every character that
    /// Path.GetInvalidFileNameChars reports for this platform. Example on Windows: "Q: why?"
    /// becomes "Q why". A title with nothing but spaces left falls back to "conversation".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Where(c => !invalid.Contains(c)).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "conversation" : sanitized;
    }
}
