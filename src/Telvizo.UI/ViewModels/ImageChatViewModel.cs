/*
 * Runs a chat-style image generation screen. It keeps the message list, the generation parameters
 * and the per-model defaults, and sends each prompt to ImageChatService off the UI thread. A new
 * chat stays pending after PrepareNewConversation until the first prompt. GenerateImageAsync then
 * creates the conversation, raises ConversationCreated and, once the image returns, saves an
 * automatic title. Results that arrive late are compared against the conversation id captured at
 * the start of the run, so they never land in a chat the user has since switched to. The
 * dispatcher captured at construction carries settings, speech and progress callbacks back to its
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Image;
using Telvizo.Services.Settings;
using Telvizo.UI.Helpers;

namespace Telvizo.UI.ViewModels;

public partial class ImageChatViewModel : ObservableObject
{
    private readonly ImageChatService _imageChatService;
    private readonly UserSettingsService _settingsService;
    private readonly IAccessGate _access;
    private readonly Dispatcher _dispatcher;
    private readonly SpeechRecognitionService _speechService;
    /// <summary>
    /// Exists only while a run is in progress. The finally block disposes it and sets it to null,
    /// so StopGeneration or PrepareNewConversation between runs does nothing.
    /// </summary>
    private CancellationTokenSource? _generationCts;
    /// <summary>
    /// Set by PrepareNewConversation and cleared by LoadConversation or by the first generation.
    /// CanGenerateImage reads the flag, so every change to it is followed by
    /// NotifyCanExecuteChanged.
    /// </summary>
    private Guid? _pendingModelId;
    private bool _isPendingNewChat;

    /// <summary>
    /// Each preset is a "WxH" string that SetImageSize parses. ApplyModelDefaults picks which array
    /// backs SizePresets.
    /// </summary>
    private static readonly string[] DefaultSizePresets = ["512x512", "768x768", "1024x1024", "1024x768", "768x1024"];
    private static readonly string[] SdxlSizePresets = ["1024x1024", "1024x768", "768x1024", "1152x896", "896x1152"];
    private static readonly string[] FluxSizePresets = ["1024x1024", "1024x768", "768x1024", "1280x720", "720x1280"];
    private static readonly string[] WanSizePresets = ["480x832", "832x480", "480x480", "624x624"];

    /// <summary>
    /// IsGenerating and IsModelLoading both carry NotifyPropertyChangedFor this name, so bindings
    /// refresh when either one changes.
    /// </summary>
    public bool ShowGeneratingProgress => IsGenerating && !IsModelLoading;

    public event Action? ScrollToBottomRequested;
    public event Action<Conversation>? ConversationCreated;
    public event Action<Guid, string>? ConversationTitleUpdated;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGeneratingProgress))]
    private bool _isGenerating;

    [ObservableProperty]
    private ObservableCollection<Message> _messages = [];

    [ObservableProperty]
    private Conversation? _currentConversation;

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

    // Generation parameters
    [ObservableProperty]
    private int _imageWidth = 512;

    [ObservableProperty]
    private int _imageHeight = 512;

    [ObservableProperty]
    private int _steps = 20;

    [ObservableProperty]
    private float _cfgScale = 7.0f;

    [ObservableProperty]
    private long _seed = -1;

    [ObservableProperty]
    private DiffusionSampler _selectedSampler;

    [ObservableProperty]
    private string _negativePrompt = string.Empty;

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

    [ObservableProperty]
    private ObservableCollection<string> _sizePresets = new(DefaultSizePresets);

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

    public ImageChatViewModel(ImageChatService imageChatService, UserSettingsService settingsService, IAccessGate accessGate)
    {
        _access = accessGate;
        _imageChatService = imageChatService;
        _settingsService = settingsService;
        // Captures the dispatcher of the thread that builds the view model. Every later
        // BeginInvoke or Invoke marshals back to that thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _speechService = new SpeechRecognitionService();
        // The handler posts through the dispatcher before it touches InputText.
        _speechService.TextRecognized += OnSpeechTextRecognized;

        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
        GettingStartedText = "Describe an image you'd like to generate. Select an image model from the dropdown below to get started.";
        ShowGettingStarted = _settingsService.Current.ShowGettingStarted;
        _settingsService.SettingsChanged += OnSettingsChanged;
    }

    /// <summary>
    /// The greeting is recomputed only while the chat is empty. ShowGettingStarted always follows
    /// the setting. BeginInvoke queues the update, so the handler works from whatever thread raises
    /// SettingsChanged.
    /// </summary>
    private void OnSettingsChanged()
    {
        void Apply()
        {
            if (!HasMessages)
            {
                GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
            }
            ShowGettingStarted = _settingsService.Current.ShowGettingStarted;
        }

        _dispatcher.BeginInvoke(Apply);
    }

    /// <summary>
    /// Cancels any running generation, but that run still finishes. Its late messages are dropped
    /// by the conversation id checks. The explicit NotifyCanExecuteChanged is needed because
    /// _isPendingNewChat is a plain field with no change notification.
    /// </summary>
    public void PrepareNewConversation(Guid? modelId)
    {
        _generationCts?.Cancel();
        CurrentConversation = null;
        Messages.Clear();
        InputText = string.Empty;
        _pendingModelId = modelId;
        _isPendingNewChat = true;
        HasMessages = false;
        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
        GenerateImageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Refills the existing Messages collection instead of replacing it, so bindings to it stay
    /// attached. A run that is still in progress is not cancelled; its result is filtered out if
    /// the ids differ.
    /// </summary>
    public void LoadConversation(Conversation conversation)
    {
        _isPendingNewChat = false;
        _pendingModelId = null;
        CurrentConversation = conversation;
        Messages.Clear();
        if (conversation.Messages is not null)
        {
            foreach (var msg in conversation.Messages)
            {
                Messages.Add(msg);
            }
        }
        HasMessages = Messages.Count > 0;
        ScrollToBottomRequested?.Invoke();
        GenerateImageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanGenerateImage))]
    private async Task GenerateImageAsync()
    {
        if (string.IsNullOrWhiteSpace(InputText)) return;
        // When the gate refuses, the method returns before the input is cleared, so the prompt
        // stays in the box.
        if (!_access.TryBeginGeneration()) return;

        var prompt = InputText.Trim();
        // Clearing the input fires OnInputTextChanged, which disables the command before the first
        // await.
        InputText = string.Empty;
        bool isFirstMessage = false;

        // Auto-create conversation if none exists
        if (_isPendingNewChat)
        {
            // A model picked in the dropdown wins over the id handed to PrepareNewConversation. If
            // neither is set, null is passed.
            var conversation = await _imageChatService.CreateConversationAsync(CurrentModel?.Id ?? _pendingModelId);
            CurrentConversation = conversation;
            _isPendingNewChat = false;
            _pendingModelId = null;
            isFirstMessage = true;
            ConversationCreated?.Invoke(conversation);
            GenerateImageCommand.NotifyCanExecuteChanged();
        }

        // Covers a send while no chat is loaded and none is pending.
        if (CurrentConversation is null) return;

        // Sync model on conversation if changed
        if (CurrentModel is not null && CurrentConversation.ModelId != CurrentModel.Id)
        {
            // The change is assigned only on the in-memory conversation object here.
            CurrentConversation.ModelId = CurrentModel.Id;
        }

        // Add user message
        var userMessage = new Message
        {
            ConversationId = CurrentConversation.Id,
            Role = MessageRole.User,
            Content = prompt
        };
        Messages.Add(userMessage);
        HasMessages = true;
        ScrollToBottomRequested?.Invoke();

        // Start generation
        IsGenerating = true;
        CurrentStep = 0;
        // TotalSteps starts from the Steps setting, so the progress bar has a total before the
        // first report arrives.
        TotalSteps = Steps;
        ProgressPercent = 0;
        _generationCts = new CancellationTokenSource();

        // Captured so that every later check compares against the chat that started this run, even
        // if CurrentConversation changes during the await.
        var conversationId = CurrentConversation.Id;

        try
        {
            var parameters = new ImageGenerationParams
            {
                Width = ImageWidth,
                Height = ImageHeight,
                Steps = Steps,
                CfgScale = CfgScale,
                Seed = Seed,
                Sampler = SelectedSampler,
                NegativePrompt = NegativePrompt
            };

            // Progress captures the current synchronization context when it is constructed. The
            // dispatcher Invoke also runs the property updates on the UI thread.
            var progress = new Progress<ImageGenerationProgress>(p =>
            {
                _dispatcher.Invoke(() =>
                {
                    CurrentStep = p.CurrentStep;
                    TotalSteps = p.TotalSteps;
                    ProgressPercent = p.ProgressPercent;
                });
            });

            // Task.Run keeps any synchronous work inside the service off the UI thread. The
            // continuation after the await resumes on the captured UI context, which is why
            // Messages can be edited directly afterwards.
            var result = await Task.Run(() => _imageChatService.GenerateImageAsync(
                conversationId, prompt, parameters, progress, _generationCts.Token));

            // Example: a 512x512 run with 20 steps, CFG 7, returned seed 12345, sampler EulerA and
            // 3.24 s formats as "512×512 · Steps: 20 · CFG: 7.0 · Seed: 12345 · EulerA · 3.2s". It
            // becomes the second line of Content, after the image path.
            var paramsTag = FormatGenerationParams(parameters, result.Seed, result.GenerationTimeSeconds);
            var assistantMessage = new Message
            {
                ConversationId = conversationId,
                Role = MessageRole.Assistant,
                Content = $"{result.ImagePath}\n{paramsTag}",
                ModelName = CurrentModel?.DisplayName
            };
            // Shown only while the chat that started the run is still open.
            if (CurrentConversation?.Id == conversationId)
                Messages.Add(assistantMessage);
            ScrollToBottomRequested?.Invoke();

            // Reports the seed from the result rather than the Seed property, which may be -1.
            StatusText = $"Generated in {result.GenerationTimeSeconds:F1}s (seed: {result.Seed})";

            // Auto-title on first message
            if (isFirstMessage)
            {
                // Runs only for the run that created the conversation, and only after a successful
                // image. The title event is raised even if the user has moved to another chat, so
                // listeners can still update that conversation.
                var title = _imageChatService.GenerateTitle(prompt);
                await _imageChatService.UpdateTitleAsync(conversationId, title);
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
        catch (OperationCanceledException)
        {
            // No assistant message is added here, so the user's prompt stays in the list without a
            // reply.
            StatusText = "Generation stopped";
        }
        catch (Exception ex)
        {
            // The error is also added as an assistant message in brackets, but only if the
            // originating chat is still shown.
            StatusText = $"Error: {ex.Message}";

            var errorMessage = new Message
            {
                ConversationId = conversationId,
                Role = MessageRole.Assistant,
                Content = $"[Error: {ex.Message}]"
            };
            if (CurrentConversation?.Id == conversationId)
                Messages.Add(errorMessage);
        }
        finally
        {
            // Setting IsGenerating to false already re-evaluates the command through
            // OnIsGeneratingChanged. The extra call also covers _isPendingNewChat having changed
            // during the run.
            IsGenerating = false;
            _generationCts?.Dispose();
            _generationCts = null;
            GenerateImageCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Requires no run in progress, non-blank input, and either a loaded chat or a pending new one.
    /// </summary>
    private bool CanGenerateImage()
        => !IsGenerating && !string.IsNullOrWhiteSpace(InputText) && (CurrentConversation is not null || _isPendingNewChat);

    [RelayCommand]
    private void StopGeneration()
    {
        // Cancellation takes effect when the service observes the token, and it surfaces as the
        // OperationCanceledException branch of GenerateImageAsync.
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
            // IsListening becomes true only when StartListening reports success. Otherwise the
            // failure is shown in the status bar.
            if (_speechService.StartListening())
                IsListening = true;
            else
                StatusText = "Speech recognition unavailable";
        }
    }

    private void OnSpeechTextRecognized(string text)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // Keeps a single space between fragments. Example: "a red fox" plus "in snow" gives "a
            // red fox in snow", while "a red fox " plus "in snow" adds no second space.
            if (string.IsNullOrEmpty(InputText) || InputText.EndsWith(' '))
                InputText += text;
            else
                InputText += " " + text;
        });
    }

    [RelayCommand]
    private void CopyMessage(Message? message)
    {
        if (message is null || string.IsNullOrEmpty(message.Content)) return;
        // Copies the raw Content, so for an image reply this is the file path line followed by the
        // parameter line.
        Clipboard.SetText(message.Content);
        StatusText = "Copied to clipboard";
    }

    [RelayCommand]
    private void ToggleParametersPanel()
    {
        IsParametersPanelOpen = !IsParametersPanelOpen;
    }

    [RelayCommand]
    private void SetImageSize(string? sizeStr)
    {
        if (sizeStr is null) return;
        // Example: "1024x768" sets width 1024 and height 768. Strings like "1024" or "ax768" fail
        // the count or parse checks, and both dimensions stay unchanged.
        var parts = sizeStr.Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h))
        {
            ImageWidth = w;
            ImageHeight = h;
        }
    }

    [RelayCommand]
    private void RandomizeSeed()
    {
        Seed = -1;
    }

    partial void OnInputTextChanged(string value)
    {
        GenerateImageCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsGeneratingChanged(bool value)
    {
        GenerateImageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every model switch overwrites the generation parameters the user may have edited.
    /// </summary>
    partial void OnCurrentModelChanged(LocalModel? value)
    {
        ApplyModelDefaults(value);
    }

    /// <summary>
    /// Null restores the visible controls and the default presets but leaves the current width,
    /// height, steps, CFG and sampler as they are.
    /// </summary>
    private void ApplyModelDefaults(LocalModel? model)
    {
        if (model is null)
        {
            ModelTypeLabel = string.Empty;
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new(DefaultSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            return;
        }

        // Matching looks only at the lowercased file name, never at the folder. The branches are
        // tested in order, so a name containing both "flux" and "sdxl" is treated as Flux.
        var fileName = Path.GetFileName(model.FilePath).ToLowerInvariant();

        if (fileName.Contains("flux"))
        {
            ModelTypeLabel = "Flux";
            ShowCfgScale = false;
            ShowNegativePrompt = false;
            ShowSampler = false;
            SizePresets = new(FluxSizePresets);
            // Flux hides the CFG, negative prompt and sampler controls and pins their values to
            // EulerA, 1.0 and empty, so hidden settings cannot affect a run.
            AvailableSamplers = [DiffusionSampler.EulerA];
            ImageWidth = 1024; ImageHeight = 1024;
            Steps = 20; CfgScale = 1.0f;
            SelectedSampler = DiffusionSampler.EulerA;
            NegativePrompt = string.Empty;
        }
        else if (fileName.Contains("wan2") || fileName.Contains("wan_2"))
        {
            ModelTypeLabel = "Wan";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new(WanSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            ImageWidth = 480; ImageHeight = 832;
            Steps = 30; CfgScale = 5.0f;
            // The negative prompt is left untouched in this branch and in the later ones, so text
            // entered for an earlier model carries over.
            SelectedSampler = DiffusionSampler.EulerA;
        }
        else if (fileName.Contains("sd3"))
        {
            ModelTypeLabel = "SD3";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new(SdxlSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            ImageWidth = 1024; ImageHeight = 1024;
            Steps = 28; CfgScale = 5.0f;
            SelectedSampler = DiffusionSampler.EulerA;
        }
        else if (fileName.Contains("sdxl") || fileName.Contains("sd_xl"))
        {
            ModelTypeLabel = "SDXL";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new(SdxlSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            ImageWidth = 1024; ImageHeight = 1024;
            Steps = 25; CfgScale = 7.0f;
            SelectedSampler = DiffusionSampler.EulerA;
        }
        else if (fileName.Contains("v2-") || fileName.Contains("v2_"))
        {
            ModelTypeLabel = "SD 2.x";
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            // The collection expression builds a new ObservableCollection inline, since this
            // preset list has no static array.
            SizePresets = ["768x768", "768x512", "512x768", "512x512"];
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            ImageWidth = 768; ImageHeight = 768;
            Steps = 20; CfgScale = 7.0f;
            SelectedSampler = DiffusionSampler.EulerA;
        }
        else
        {
            // SD 1.x default (including v1- prefixed or unknown checkpoints)
            ModelTypeLabel = fileName.Contains("v1-") || fileName.Contains("v1_") ? "SD 1.x" : "Diffusion";
            // Both labels share the same 512x512, 20-step, CFG 7 defaults.
            ShowCfgScale = true;
            ShowNegativePrompt = true;
            ShowSampler = true;
            SizePresets = new(DefaultSizePresets);
            AvailableSamplers = Enum.GetValues<DiffusionSampler>();
            ImageWidth = 512; ImageHeight = 512;
            Steps = 20; CfgScale = 7.0f;
            SelectedSampler = DiffusionSampler.EulerA;
        }
    }

    /// <summary>
    /// CFG is listed only when it is above zero, so Flux's 1.0 still appears. The seed shown is the
    /// one passed in from the result, not p.Seed.
    /// </summary>
    private static string FormatGenerationParams(ImageGenerationParams p, long seed, double timeSec)
    {
        var parts = new List<string> { $"{p.Width}×{p.Height}", $"Steps: {p.Steps}" };
        if (p.CfgScale > 0) parts.Add($"CFG: {p.CfgScale:F1}");
        parts.Add($"Seed: {seed}");
        parts.Add(p.Sampler.ToString());
        parts.Add($"{timeSec:F1}s");
        return string.Join(" · ", parts);
    }
}
