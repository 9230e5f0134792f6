/*
 * Drives a chat screen where each text prompt produces a folder of generated frame images that are
 * then played back in place. PrepareNewConversation or LoadConversation set up the chat. The first
 * send then creates the conversation through the service. GenerateVideoAsync runs the service on
 * the thread pool with a cancellation token and routes progress back to the UI dispatcher. It
 * stores the frame folder and a parameter summary as the assistant message, which
 * LoadVideoPlayback parses again later. Choosing a model resets the generation settings from its
 * filename, and a DispatcherTimer steps through the loaded frames in a loop.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Settings;
using Telvizo.Services.Video;
using Telvizo.UI.Helpers;

namespace Telvizo.UI.ViewModels;

public partial class VideoChatViewModel : ObservableObject
{
    /// <summary>
    /// Presets are "WxH" strings that SetVideoSize splits on 'x'. ApplyModelDefaults swaps the
    /// whole SizePresets collection to one of these arrays according to the detected model family.
    /// </summary>
    private static readonly string[] DefaultSizePresets = { "480x320", "624x352", "832x480", "480x832" };
    private static readonly string[] WanSizePresets = { "480x832", "832x480", "480x480", "624x624" };
    private static readonly string[] FluxSizePresets = { "1024x576", "576x1024", "768x512", "512x768" };
    private static readonly string[] SdxlSizePresets = { "1024x576", "576x1024", "768x512", "512x768" };
    private static readonly string[] Sd3SizePresets = { "1024x576", "576x1024", "768x512", "512x768" };

    private readonly VideoChatService _videoChatService;
    private readonly UserSettingsService _settingsService;
    /// <summary>
    /// Captured at construction. Progress, speech and settings callbacks use it to get back onto
    /// this thread before touching bound properties.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly SpeechRecognitionService _speechService;
    private readonly IAccessGate _access;

    /// <summary>
    /// Non-null only while a run is in progress. GenerateVideoAsync creates it and its finally
    /// block disposes and clears it. StopGeneration and PrepareNewConversation cancel it.
    /// </summary>
    private CancellationTokenSource? _generationCts;

    public event Action? ScrollToBottomRequested;
    public event Action<Conversation>? ConversationCreated;
    public event Action<Guid, string>? ConversationTitleUpdated;
    public event Action? PlaybackWindowRequested;

    /// <summary>
    /// Ticks advance the frame index of the loaded sequence while IsPlaying is true.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _playbackTimer;

    /// <summary>
    /// Both this and IsModelLoading notify ShowGeneratingProgress. A change also re-evaluates
    /// GenerateVideoCommand through OnIsGeneratingChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGeneratingProgress))]
    private bool _isGenerating;

    [ObservableProperty]
    private Conversation? _currentConversation;

    [ObservableProperty]
    private ObservableCollection<Message> _messages = [];

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<LocalModel> _availableModels = [];

    [ObservableProperty]
    private LocalModel? _currentModel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGeneratingProgress))]
    private bool _isModelLoading;

    [ObservableProperty]
    private string _loadingModelName = string.Empty;

    [ObservableProperty]
    private int _currentStep;

    [ObservableProperty]
    private int _totalSteps;

    [ObservableProperty]
    private float _progressPercent;

    [ObservableProperty]
    private int _videoWidth = 480;

    [ObservableProperty]
    private int _videoHeight = 320;

    [ObservableProperty]
    private int _steps = 20;

    [ObservableProperty]
    private float _cfgScale = 6.0f;

    /// <summary>
    /// RandomizeSeed resets this to -1. The seed actually used comes back in the result and is
    /// shown in the status text and the assistant message.
    /// </summary>
    [ObservableProperty]
    private long _seed = -1;

    [ObservableProperty]
    private DiffusionSampler _selectedSampler = DiffusionSampler.EulerA;

    [ObservableProperty]
    private string _negativePrompt = string.Empty;

    [ObservableProperty]
    private int _frameCount = 9;

    [ObservableProperty]
    private bool _isParametersPanelOpen;

    [ObservableProperty]
    private bool _showCfgScale = true;

    [ObservableProperty]
    private bool _showNegativePrompt = true;

    [ObservableProperty]
    private bool _showSampler = true;

    [ObservableProperty]
    private string _modelTypeLabel = string.Empty;

    /// <summary>
    /// Always replaced with a new collection rather than edited in place, so the binding sees a
    /// property change.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _sizePresets = new(DefaultSizePresets);

    /// <summary>
    /// All enum values, except for Flux models, which get a single-entry array.
    /// </summary>
    [ObservableProperty]
    private DiffusionSampler[] _availableSamplers = Enum.GetValues<DiffusionSampler>();

    [ObservableProperty]
    private bool _isListening;

    [ObservableProperty]
    private string _greetingText = string.Empty;

    [ObservableProperty]
    private bool _hasMessages;

    [ObservableProperty]
    private string _gettingStartedText = string.Empty;

    [ObservableProperty]
    private bool _showGettingStarted;

    // Playback state
    [ObservableProperty]
    private string[]? _framePaths;

    [ObservableProperty]
    private int _currentFrameIndex;

    [ObservableProperty]
    private BitmapImage? _currentFrame;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private string _playbackStatus = string.Empty;

    /// <summary>
    /// The bar is hidden while a model loads even if a run is marked as generating. For example,
    /// IsGenerating true with IsModelLoading true gives false.
    /// </summary>
    public bool ShowGeneratingProgress => IsGenerating && !IsModelLoading;

    /// <summary>
    /// These are set by PrepareNewConversation so that no conversation is stored until the first
    /// prompt is sent. They are plain fields, so every change must be followed by a manual
    /// NotifyCanExecuteChanged.
    /// </summary>
    private bool _isPendingNewChat;
    private Guid? _pendingModelId;

    public VideoChatViewModel(
        VideoChatService videoChatService,
        UserSettingsService settingsService,
        IAccessGate accessGate)
    {
        _access = accessGate;
        _videoChatService = videoChatService;
        _settingsService = settingsService;
        // Dispatcher.CurrentDispatcher belongs to the constructing thread, so the view model must
        // be built on the UI thread for the later marshaling to reach the UI.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _speechService = new SpeechRecognitionService();
        _speechService.TextRecognized += OnSpeechTextRecognized;
        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
        GettingStartedText = "Describe a video you'd like to generate. Select a video model from the dropdown below to get started.";
        ShowGettingStarted = _settingsService.Current.ShowGettingStarted;
        _settingsService.SettingsChanged += OnSettingsChanged;

        // 125 ms gives eight frames per second. A DispatcherTimer raises Tick on the dispatcher
        // thread, so the handler can set bound properties directly.
        _playbackTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(125),
        };
        _playbackTimer.Tick += OnPlaybackTimerTick;
    }

    /// <summary>
    /// Resets the view for a chat that exists only once a prompt is sent. An in-flight run is
    /// cancelled, and because CurrentConversation becomes null, that run's "still open" checks fail
    /// and its result is not shown here.
    /// </summary>
    public void PrepareNewConversation(Guid? modelId)
    {
        // Cancel any in-flight generation
        _generationCts?.Cancel();
        StopPlayback();

        CurrentConversation = null;
        Messages.Clear();
        InputText = string.Empty;
        FramePaths = null;
        CurrentFrame = null;
        CurrentFrameIndex = 0;
        PlaybackStatus = string.Empty;
        _pendingModelId = modelId;
        _isPendingNewChat = true;
        HasMessages = false;
        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
        // CanGenerateVideo reads _isPendingNewChat, which raises no change notification of its
        // own.
        GenerateVideoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shows a stored conversation without cancelling a run that may still be going. Such a run
    /// adds its output only if its conversation id matches the one loaded here.
    /// </summary>
    public void LoadConversation(Conversation conversation)
    {
        _isPendingNewChat = false;
        _pendingModelId = null;

        StopPlayback();

        CurrentConversation = conversation;
        Messages.Clear();
        FramePaths = null;
        CurrentFrame = null;
        CurrentFrameIndex = 0;
        PlaybackStatus = string.Empty;

        // Messages are copied into the existing collection, so the list raises Add notifications
        // instead of being replaced.
        if (conversation.Messages is not null)
        {
            foreach (var msg in conversation.Messages)
                Messages.Add(msg);
        }

        HasMessages = Messages.Count > 0;
        ScrollToBottomRequested?.Invoke();
        GenerateVideoCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanGenerateVideo))]
    private async Task GenerateVideoAsync()
    {
        // Repeats part of CanGenerateVideo because the command can also be executed directly
        // without a CanExecute check.
        if (string.IsNullOrWhiteSpace(InputText))
            return;
        // When the gate refuses, nothing has been changed yet and the prompt stays in the input
        // box.
        if (!_access.TryBeginGeneration())
            return;

        // The box is cleared before the first await. Through OnInputTextChanged this makes
        // CanGenerateVideo false, which blocks a second send while the conversation is being
        // created.
        var prompt = InputText.Trim();
        InputText = string.Empty;

        // Create conversation on first message
        var createdNewConversation = false;
        if (_isPendingNewChat)
        {
            // The model currently selected in the dropdown wins over the id passed to
            // PrepareNewConversation.
            CurrentConversation = await _videoChatService.CreateConversationAsync(CurrentModel?.Id ?? _pendingModelId);
            _isPendingNewChat = false;
            _pendingModelId = null;
            createdNewConversation = true;
            ConversationCreated?.Invoke(CurrentConversation);
            GenerateVideoCommand.NotifyCanExecuteChanged();
        }

        if (CurrentConversation is null)
            return;

        // Only the in-memory conversation object is changed here.
        if (CurrentModel is not null && CurrentConversation.ModelId != CurrentModel.Id)
            CurrentConversation.ModelId = CurrentModel.Id;

        var userMessage = new Message
        {
            ConversationId = CurrentConversation.Id,
            Role = MessageRole.User,
            Content = prompt,
        };
        Messages.Add(userMessage);
        HasMessages = true;
        ScrollToBottomRequested?.Invoke();

        // TotalSteps starts from the requested Steps until the first progress report replaces it.
        IsGenerating = true;
        CurrentStep = 0;
        TotalSteps = Steps;
        ProgressPercent = 0;

        // The id is captured so that later checks compare against the chat that started this run,
        // even after the user switches chats.
        _generationCts = new CancellationTokenSource();
        var conversationId = CurrentConversation.Id;

        var parameters = new VideoGenerationParams
        {
            Width = VideoWidth,
            Height = VideoHeight,
            Steps = Steps,
            CfgScale = CfgScale,
            Seed = Seed,
            Sampler = SelectedSampler,
            NegativePrompt = NegativePrompt,
            FrameCount = FrameCount,
        };

        bool generationSucceeded = false;
        // Progress<T> built on the UI thread posts its callbacks back to that thread's context.
        // Each report copies step, total and percent into the bound properties.
        var progress = new Progress<ImageGenerationProgress>(p =>
        {
            _dispatcher.Invoke(() =>
            {
                CurrentStep = p.CurrentStep;
                TotalSteps = p.TotalSteps;
                ProgressPercent = p.ProgressPercent;
            });
        });

        try
        {
            // Task.Run keeps the service call, including any synchronous work before its first
            // await, off the UI thread. Passing the token to Task.Run as well means a cancel
            // before start also ends in OperationCanceledException.
            var result = await Task.Run(
                () => _videoChatService.GenerateVideoAsync(
                    conversationId, prompt, parameters, progress, _generationCts.Token),
                _generationCts.Token);

            // For example, 480×832, 30 steps, CFG 5, seed 1234, 33 frames and 41.27 s give
            // "480×832 · Steps: 30 · CFG: 5.0 · Seed: 1234 · Frames: 33 · EulerA · 41.3s".
            var paramsStr = FormatGenerationParams(parameters, result.Seed, result.FrameCount, result.GenerationTimeSeconds);

            // Store the frame directory path as the message content
            var assistantMessage = new Message
            {
                ConversationId = conversationId,
                Role = MessageRole.Assistant,
                Content = result.FrameDirectory + "\n" + paramsStr,
                ModelName = CurrentModel?.DisplayName,
            };
            // The result and its playback go to the view only while the chat that started the
            // run is still open.
            var stillOpen = CurrentConversation?.Id == conversationId;
            // The scroll request and status text below are raised whether or not the chat is still
            // open.
            if (stillOpen)
                Messages.Add(assistantMessage);
            ScrollToBottomRequested?.Invoke();

            StatusText = $"Generated {result.FrameCount} frames in {result.GenerationTimeSeconds:F1}s (seed: {result.Seed})";
            generationSucceeded = true;

            // Auto-load the playback
            if (stillOpen)
                LoadFramesForPlayback(result.FrameDirectory);
        }
        catch (OperationCanceledException)
        {
            // On cancellation no assistant message is added, and the user's prompt stays in the
            // list.
            StatusText = "Generation stopped";
        }
        catch (Exception ex)
        {
            // The failure becomes an assistant message whose content is not a folder path, so
            // LoadVideoPlayback finds no directory for it and does nothing.
            StatusText = $"Error: {ex.Message}";
            var errorMessage = new Message
            {
                ConversationId = conversationId,
                Role = MessageRole.Assistant,
                Content = $"[Error: {ex.Message}]",
            };
            if (CurrentConversation?.Id == conversationId)
                Messages.Add(errorMessage);
        }
        finally
        {
            // Runs on success, cancel and error alike, so the command is always re-enabled and the
            // token source is released.
            IsGenerating = false;
            _generationCts?.Dispose();
            _generationCts = null;
            GenerateVideoCommand.NotifyCanExecuteChanged();
        }

        // The title is set only after a successful run in a conversation created by this call.
        // This code sits outside the try, so an exception here is not caught by the handlers
        // above.
        if (generationSucceeded && createdNewConversation)
        {
            var title = _videoChatService.GenerateTitle(prompt);
            await _videoChatService.UpdateTitleAsync(conversationId, title);
            // The in-memory title changes only if that chat is still open, but the event is raised
            // in every case so other views can update their own copy.
            _dispatcher.Invoke(() =>
            {
                if (CurrentConversation?.Id == conversationId)
                {
                    CurrentConversation.Title = title;
                }
                ConversationTitleUpdated?.Invoke(conversationId, title);
            });
        }
    }

    /// <summary>
    /// All three conditions must hold. For example, an open chat with input "cat" while idle gives
    /// true, and the same chat during a run gives false.
    /// </summary>
    private bool CanGenerateVideo() => !IsGenerating && !string.IsNullOrWhiteSpace(InputText) && (CurrentConversation is not null || _isPendingNewChat);

    [RelayCommand]
    private void StopGeneration()
    {
        // Does nothing when no run is active. Otherwise the run ends through the
        // OperationCanceledException handler.
        _generationCts?.Cancel();
    }

    [RelayCommand]
    private void ToggleVoiceInput()
    {
        if (IsListening)
        {
            _speechService.StopListening();
            IsListening = false;
        }
        else
        {
            // IsListening is set only when the recognizer reports that it started. Otherwise the
            // reason is shown in the status line.
            var started = _speechService.StartListening();
            if (started)
                IsListening = true;
            else
                StatusText = "Speech recognition unavailable";
        }
    }

    /// <summary>
    /// BeginInvoke queues the edit onto the UI thread. Text is joined with exactly one space: "a
    /// red" plus "car" gives "a red car", and "a red " plus "car" gives the same.
    /// </summary>
    private void OnSpeechTextRecognized(string text)
    {
        _dispatcher.BeginInvoke(() =>
        {
            if (string.IsNullOrEmpty(InputText) || InputText.EndsWith(' '))
            {
                InputText += text;
            }
            else
            {
                InputText += " " + text;
            }
        });
    }

    [RelayCommand]
    private void CopyMessage(Message message)
    {
        // For assistant messages this copies both the frame folder line and the parameter line.
        if (message is null || string.IsNullOrEmpty(message.Content))
            return;

        Clipboard.SetText(message.Content);
        StatusText = "Copied to clipboard";
    }

    [RelayCommand]
    private void ToggleParametersPanel()
    {
        IsParametersPanelOpen = !IsParametersPanelOpen;
    }

    /// <summary>
    /// "832x480" sets width 832 and height 480. Text without exactly two numeric parts, such as
    /// "832×480" written with the multiplication sign, leaves the size unchanged.
    /// </summary>
    [RelayCommand]
    private void SetVideoSize(string? sizeStr)
    {
        if (sizeStr is null) return;
        var parts = sizeStr.Split('x');
        if (parts.Length == 2
            && int.TryParse(parts[0], out var w)
            && int.TryParse(parts[1], out var h))
        {
            VideoWidth = w;
            VideoHeight = h;
        }
    }

    [RelayCommand]
    private void RandomizeSeed()
    {
        Seed = -1;
    }

    [RelayCommand]
    private void LoadVideoPlayback(string? content)
    {
        // Stored content is the folder on the first line and the parameters after it, as written
        // by GenerateVideoAsync. For example, "dir\n480×832 · …" yields "dir", and content with no
        // newline is used whole.
        if (content is null) return;

        // The content stored is "frameDirectory\nparamsStr"
        // Split and take only the first line as the path
        var newlineIndex = content.IndexOf('\n');
        var frameDir = newlineIndex >= 0 ? content[..newlineIndex].Trim() : content.Trim();
        LoadFramesForPlayback(frameDir);
    }

    /// <summary>
    /// A missing folder or one with no frame_*.png files leaves the current playback untouched.
    /// Otherwise the timer is stopped, frame 0 is shown and the playback window is requested, but
    /// playback is not started.
    /// </summary>
    private void LoadFramesForPlayback(string frameDirectory)
    {
        if (!Directory.Exists(frameDirectory))
            return;

        var files = Directory.GetFiles(frameDirectory, "frame_*.png")
            .OrderBy(f => f)
            .ToArray();

        if (files.Length == 0) return;

        StopPlayback();

        FramePaths = files;
        CurrentFrameIndex = 0;
        LoadFrame(0);
        PlaybackStatus = $"Frame 1 / {files.Length}";

        PlaybackWindowRequested?.Invoke();
    }

    /// <summary>
    /// Out-of-range indexes and unreadable files leave the previous CurrentFrame on screen.
    /// </summary>
    private void LoadFrame(int index)
    {
        if (FramePaths is null || index < 0 || index >= FramePaths.Length)
            return;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the image file is not kept open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(FramePaths[index], UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from any thread.
            bitmap.Freeze();
            CurrentFrame = bitmap;
        }
        catch
        {
            // Frame load error — skip
        }
    }

    [RelayCommand]
    private void PlayPause()
    {
        // A single frame has nothing to animate, so Play is ignored.
        if (FramePaths is null || FramePaths.Length <= 1)
            return;

        if (IsPlaying)
            StopPlayback();
        else
        {
            IsPlaying = true;
            _playbackTimer?.Start();
        }
    }

    [RelayCommand]
    private void NextFrame()
    {
        if (FramePaths is null || FramePaths.Length == 0) return;
        // This wraps around the sequence: with 9 frames, index 8 moves to 0.
        CurrentFrameIndex = (CurrentFrameIndex + 1) % FramePaths.Length;
        LoadFrame(CurrentFrameIndex);
        PlaybackStatus = $"Frame {CurrentFrameIndex + 1} / {FramePaths.Length}";
    }

    [RelayCommand]
    private void PrevFrame()
    {
        if (FramePaths is null || FramePaths.Length == 0) return;
        // Adding the length keeps the operand non-negative. From index 0 with 9 frames, (0 - 1 +
        // 9) % 9 gives 8.
        CurrentFrameIndex = (CurrentFrameIndex - 1 + FramePaths.Length) % FramePaths.Length;
        LoadFrame(CurrentFrameIndex);
        PlaybackStatus = $"Frame {CurrentFrameIndex + 1} / {FramePaths.Length}";
    }

    [RelayCommand]
    private void StopPlayback()
    {
        IsPlaying = false;
        _playbackTimer?.Stop();
    }

    private void OnPlaybackTimerTick(object? sender, EventArgs e)
    {
        // The timer stops itself when the frames have been cleared, for example by
        // PrepareNewConversation.
        if (FramePaths is null || FramePaths.Length == 0)
        {
            StopPlayback();
            return;
        }

        // Playback loops endlessly, wrapping to frame 0, until StopPlayback is called.
        CurrentFrameIndex = (CurrentFrameIndex + 1) % FramePaths.Length;

        LoadFrame(CurrentFrameIndex);
        PlaybackStatus = $"Frame {CurrentFrameIndex + 1} / {FramePaths.Length}";
    }

    private void OnSettingsChanged()
    {
        _dispatcher.BeginInvoke(() =>
        {
            // The greeting is refreshed only while the chat is empty, but the getting-started flag
            // is always updated.
            if (!HasMessages)
            {
                GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
            }
            ShowGettingStarted = _settingsService.Current.ShowGettingStarted;
        });
    }

    /// <summary>
    /// InputText is one of the inputs to CanGenerateVideo.
    /// </summary>
    partial void OnInputTextChanged(string value)
    {
        GenerateVideoCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsGeneratingChanged(bool value)
    {
        GenerateVideoCommand.NotifyCanExecuteChanged();
    }

    partial void OnCurrentModelChanged(LocalModel? value)
    {
        // Every non-null selection overwrites the user's size, steps, CFG, sampler and frame count
        // with the family defaults.
        ApplyModelDefaults(value);
    }

    /// <summary>
    /// Auto-detect model type from its filename and set sensible defaults for resolution, steps, CFG, and sampler.
    /// </summary>
    private void ApplyModelDefaults(LocalModel? model)
    {
        // Clearing the model restores control visibility and preset lists but keeps the current
        // numeric values.
        if (model is null)
        {
            ModelTypeLabel = string.Empty;
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new ObservableCollection<string>(DefaultSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            return;
        }

        // Matching is on the lowercased file name, and the checks run in this order, so the first
        // match wins. A name containing both "flux" and "sdxl" is treated as Flux, and
        // "Wan2_1-model" becomes "wan2_1-model" and matches Wan.
        var fileName = Path.GetFileName(model.FilePath).ToLowerInvariant();

        // Detect model type from filename
        if (fileName.Contains("wan2") || fileName.Contains("wan_2"))
        {
            ModelTypeLabel = "Wan";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new ObservableCollection<string>(WanSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            VideoWidth = 480;
            VideoHeight = 832;
            Steps = 30;
            CfgScale = 5.0f;
            SelectedSampler = DiffusionSampler.EulerA;
            FrameCount = 33;
        }
        else if (fileName.Contains("flux"))
        {
            // Flux — CFG, negative prompt and sampler choice are hidden.
            ModelTypeLabel = "Flux";
            // Only this branch clears NegativePrompt. The other branches leave whatever the user
            // typed.
            ShowCfgScale = false;
            ShowNegativePrompt = false;
            ShowSampler = false;
            SizePresets = new ObservableCollection<string>(FluxSizePresets);
            AvailableSamplers = new[] { DiffusionSampler.EulerA };
            VideoWidth = 1024;
            VideoHeight = 576;
            Steps = 20;
            CfgScale = 1.0f;
            SelectedSampler = DiffusionSampler.EulerA;
            NegativePrompt = string.Empty;
            FrameCount = 9;
        }
        else if (fileName.Contains("sd3"))
        {
            ModelTypeLabel = "SD3";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new ObservableCollection<string>(Sd3SizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            VideoWidth = 1024;
            VideoHeight = 576;
            Steps = 28;
            CfgScale = 5.0f;
            SelectedSampler = DiffusionSampler.EulerA;
            FrameCount = 9;
        }
        else if (fileName.Contains("sdxl") || fileName.Contains("sd_xl"))
        {
            ModelTypeLabel = "SDXL";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new ObservableCollection<string>(SdxlSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            VideoWidth = 1024;
            VideoHeight = 576;
            Steps = 25;
            CfgScale = 7.0f;
            SelectedSampler = DiffusionSampler.EulerA;
            FrameCount = 9;
        }
        else
        {
            // Fallback: treat as generic diffusion
            ModelTypeLabel = "Diffusion";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new ObservableCollection<string>(DefaultSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            VideoWidth = 480;
            VideoHeight = 320;
            Steps = 20;
            CfgScale = 6.0f;
            SelectedSampler = DiffusionSampler.EulerA;
            FrameCount = 9;
        }
    }

    /// <summary>
    /// Builds the one-line summary stored after the frame folder in assistant messages. The CFG
    /// entry is left out when its value is zero or below, while Flux's 1.0 is still shown.
    /// </summary>
    private static string FormatGenerationParams(VideoGenerationParams p, long seed, int frameCount, double timeSec)
    {
        var parts = new List<string>
        {
            $"{p.Width}×{p.Height}",
            $"Steps: {p.Steps}",
        };

        if (p.CfgScale > 0)
            parts.Add($"CFG: {p.CfgScale:F1}");

        parts.Add($"Seed: {seed}");
        parts.Add($"Frames: {frameCount}");
        parts.Add(p.Sampler.ToString());
        parts.Add($"{timeSec:F1}s");

        return string.Join(" · ", parts);
    }
}
