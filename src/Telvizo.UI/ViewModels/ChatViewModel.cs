/*
 * Drives one chat session in a WPF window, from an empty "new chat" screen to streamed model
 * replies. PrepareNewConversation only records the model, system prompt and persona. The first
 * SendMessageAsync call creates the conversation through ChatService and raises
 * ConversationCreated. Each send then aligns the conversation's model with the UI choice and calls
 * StreamReplyAsync, which reads tokens on a background task and marshals batched text to the UI
 * thread through the captured dispatcher. After a finished reply, the stored messages are
 * reloaded, and the first exchange triggers smart titling in the background. StopGeneration and
 * PrepareNewConversation stop a running stream through the shared _generationCts, and IsGenerating
 * blocks sending and forking while a stream runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Chat;
using Telvizo.Services.Settings;
using Telvizo.UI.Helpers;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// ViewModel for the Chat tab: plain text chat with a local model, streamed replies, smart
/// titles and forks.
/// </summary>
public partial class ChatViewModel : ObservableObject
{
    private readonly ChatService _chatService;
    private readonly UserSettingsService _settingsService;
    private readonly IAccessGate _access;
    /// <summary>
    /// Captured at construction, so the view model must be created on the UI thread; Flush and the
    /// title update use it to reach that thread from background work.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Exists only while a reply streams: StreamReplyAsync creates it, StopGeneration or
    /// PrepareNewConversation cancels it, and the finally block disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _generationCts;

    // For lazy persistence: conversation is created when user sends first message
    private Guid? _pendingModelId;
    private string? _pendingSystemPrompt;
    private Guid? _pendingPersonaId;
    /// <summary>
    /// True from PrepareNewConversation until CreateConversationAsync succeeds; CanSendMessage
    /// accepts it in place of a CurrentConversation.
    /// </summary>
    private bool _isPendingNewChat;

    [ObservableProperty]
    private ObservableCollection<Message> _messages = new();

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private bool _isGenerating;

    [ObservableProperty]
    private string _tokensPerSecond = string.Empty;

    [ObservableProperty]
    private Conversation? _currentConversation;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<LocalModel> _availableModels = new();

    [ObservableProperty]
    private LocalModel? _currentModel;

    [ObservableProperty]
    private bool _isModelLoading;

    [ObservableProperty]
    private string _loadingModelName = string.Empty;

    /// <summary>A key of <see cref="MainViewModel.PersonaDefinitions"/>.</summary>
    [ObservableProperty]
    private string? _selectedPersonaName = "No Persona";

    [ObservableProperty]
    private string _greetingText = string.Empty;

    [ObservableProperty]
    private bool _hasMessages;

    public IEnumerable<string> PersonaNames => MainViewModel.PersonaDefinitions.Keys;

    public event Action? ScrollToBottomRequested;

    /// <summary>
    /// Raised when a new conversation has been created (first message sent).
    /// </summary>
    public event Action<Conversation>? ConversationCreated;

    /// <summary>
    /// Raised when a conversation title is updated by smart titling.
    /// </summary>
    public event Action<Guid, string>? ConversationTitleUpdated;

    /// <summary>
    /// Raised with the conversation id and the message to fork at.
    /// </summary>
    public event Action<Guid, Guid>? ForkRequested;

    public ChatViewModel(
        ChatService chatService,
        UserSettingsService settingsService,
        IAccessGate accessGate)
    {
        _chatService = chatService;
        _settingsService = settingsService;
        _access = accessGate;
        // CurrentDispatcher is the dispatcher of the thread running the constructor.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
    }

    /// <summary>
    /// Re-evaluates CanSendMessage so the send button follows the text box.
    /// </summary>
    partial void OnInputTextChanged(string value) => SendMessageCommand.NotifyCanExecuteChanged();

    partial void OnIsGeneratingChanged(bool value)
    {
        SendMessageCommand.NotifyCanExecuteChanged();
        // Clears the rate when a stream ends so a stale figure is not shown.
        if (!value) TokensPerSecond = string.Empty;
    }

    /// <summary>
    /// Prepare the UI for a new conversation; it is persisted lazily on the first message.
    /// </summary>
    public void PrepareNewConversation(Guid? modelId, string? systemPrompt, Guid? personaId = null)
    {
        // Stops a running stream; when it ends, its reload step sees CurrentConversation is null
        // and leaves the new empty view alone.
        _generationCts?.Cancel();
        CurrentConversation = null;
        Messages.Clear();
        InputText = string.Empty;
        _pendingModelId = modelId;
        _pendingSystemPrompt = systemPrompt;
        _pendingPersonaId = personaId;
        _isPendingNewChat = true;
        HasMessages = false;
        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
        SendMessageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Load an existing conversation. The stored system prompt is not listed.
    /// </summary>
    public void LoadConversation(Conversation conversation)
    {
        // Clearing the pending state keeps the next send from creating another conversation.
        _isPendingNewChat = false;
        _pendingModelId = null;
        CurrentConversation = conversation;
        ShowMessages(conversation);
        // The model is restored only if the stored ModelId matches an entry in AvailableModels;
        // otherwise CurrentModel keeps its value, and the next send switches the conversation to
        // it.
        if (conversation.ModelId is { } modelId && AvailableModels.FirstOrDefault(m => m.Id == modelId) is { } model)
            CurrentModel = model;
        SendMessageCommand.NotifyCanExecuteChanged();
    }

    private void ShowMessages(Conversation conversation)
    {
        Messages.Clear();
        // System messages stay in the store but are never displayed.
        foreach (var message in conversation.Messages.Where(m => m.Role != MessageRole.System))
            Messages.Add(message);
        HasMessages = Messages.Count > 0;
        ScrollToBottomRequested?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanSendMessage))]
    private async Task SendMessageAsync()
    {
        // Repeats the CanExecute check because the command can also be invoked directly.
        if (string.IsNullOrWhiteSpace(InputText))
            return;
        // If the access gate refuses, the method returns before the input is cleared, so the typed
        // text is kept.
        if (!_access.TryBeginGeneration())
            return;

        var userText = InputText.Trim();
        InputText = string.Empty;
        var isFirstMessage = false;

        try
        {
            if (_isPendingNewChat)
            {
                // A model picked in the UI takes precedence over the one given to
                // PrepareNewConversation.
                var conversation = await _chatService.CreateConversationAsync(
                    CurrentModel?.Id ?? _pendingModelId, _pendingSystemPrompt, _pendingPersonaId);
                CurrentConversation = conversation;
                _isPendingNewChat = false;
                _pendingModelId = null;
                isFirstMessage = true;
                // Raised before any reply, so listeners can list the conversation right away.
                ConversationCreated?.Invoke(conversation);
            }
            // Reached with null only when no conversation was loaded and no new chat is pending.
            if (CurrentConversation is null)
                return;

            // The model picked in the UI is the one that answers.
            if (CurrentModel is not null && CurrentConversation.ModelId != CurrentModel.Id)
            {
                await _chatService.SwitchModelAsync(CurrentConversation.Id, CurrentModel.Id);
                CurrentConversation.ModelId = CurrentModel.Id;
            }
        }
        catch (Exception ex)
        {
            // Creation or model-switch errors end the send before any message is added to the
            // view.
            StatusText = "Error: " + ex.Message;
            return;
        }

        // Captured so the title request targets this conversation even if the user moves to
        // another one meanwhile.
        var conversationId = CurrentConversation.Id;
        // Shown immediately without a stored id; the reload at the end of StreamReplyAsync
        // replaces it with the stored copy.
        Messages.Add(new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.User,
            Content = userText
        });
        HasMessages = true;

        var reply = await StreamReplyAsync(userText);
        // Titling runs only after the first exchange and is not awaited; reply is null after a
        // stop or failure, so no title is made then.
        if (reply is not null && isFirstMessage)
            _ = GenerateSmartTitleAsync(conversationId, userText, reply);
    }

    /// <summary>
    /// A send needs no stream running, non-blank input, and either an open conversation or a
    /// pending new one.
    /// </summary>
    private bool CanSendMessage() =>
        !IsGenerating && !string.IsNullOrWhiteSpace(InputText) &&
        (CurrentConversation is not null || _isPendingNewChat);

    /// <summary>
    /// Sends the user text and streams the reply into a new assistant message, batching UI updates to one per 50 ms.
    /// Returns the reply text, or null when it was stopped or failed. Unless it failed, the messages
    /// are then reloaded from the store so each carries its stored id (forks are made by id).
    /// </summary>
    private async Task<string?> StreamReplyAsync(string userText)
    {
        var conversationId = CurrentConversation!.Id;
        var assistantMessage = new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.Assistant,
            ModelName = CurrentModel?.DisplayName
        };
        // Starts empty; Flush appends text to it on the UI thread.
        Messages.Add(assistantMessage);
        ScrollToBottomRequested?.Invoke();
        IsGenerating = true;
        _generationCts = new CancellationTokenSource();
        var ct = _generationCts.Token;
        string? reply = null;
        var failed = false;

        try
        {
            // Task.Run keeps token reading off the UI thread; the loop changes UI state only
            // through the dispatcher.
            reply = await Task.Run(async () =>
            {
                var all = new System.Text.StringBuilder();
                var buffer = new System.Text.StringBuilder();
                var sw = Stopwatch.StartNew();
                var tokenCount = 0;
                var lastFlush = Stopwatch.GetTimestamp();

                // Flush copies and clears the buffer before queuing, so each UI update gets a
                // fixed string. The rate is tokens over elapsed time, e.g. 120 tokens after 4 s
                // gives "30.0 tok/s".
                void Flush()
                {
                    var flushed = buffer.ToString();
                    buffer.Clear();
                    var rate = sw.Elapsed.TotalSeconds > 0 ? $"{tokenCount / sw.Elapsed.TotalSeconds:F1} tok/s" : string.Empty;
                    // BeginInvoke queues without waiting, so the loop keeps reading while updates
                    // are applied in order.
                    _dispatcher.BeginInvoke(() =>
                    {
                        assistantMessage.Content += flushed;
                        TokensPerSecond = rate;
                        ScrollToBottomRequested?.Invoke();
                    });
                }

                await foreach (var token in _chatService.SendMessageAsync(conversationId, userText, ct))
                {
                    tokenCount++;
                    all.Append(token);
                    buffer.Append(token);
                    var now = Stopwatch.GetTimestamp();
                    // Frequency / 20 ticks is 50 ms. Tokens that arrive within that window collect
                    // in the buffer and are sent as one update.
                    if (now - lastFlush >= Stopwatch.Frequency / 20)
                    {
                        lastFlush = now;
                        Flush();
                    }
                }
                // Sends the tail that arrived after the last 50 ms flush.
                if (buffer.Length > 0)
                    Flush();
                return all.ToString();
            });
        }
        catch (OperationCanceledException)
        {
            // Text streamed before the stop stays in the assistant message.
            StatusText = "Generation stopped";
        }
        catch (Exception ex)
        {
            StatusText = "Error: " + ex.Message;
            // The error is appended to the visible reply, which the skipped reload leaves in
            // place.
            assistantMessage.Content += $"\n[Error: {ex.Message}]";
            failed = true;
        }
        finally
        {
            // Runs on every path, so sending is enabled again even after an error.
            IsGenerating = false;
            _generationCts?.Dispose();
            _generationCts = null;
        }

        try
        {
            // Skipped on failure so the appended error text stays visible. Otherwise, the reload
            // gives every displayed message its stored id.
            var stored = failed ? null : await _chatService.GetConversationAsync(conversationId);
            // Applies only if the user is still on this conversation and no new stream has started
            // in the meantime.
            if (stored is not null && CurrentConversation?.Id == conversationId && !IsGenerating)
                ShowMessages(stored);
        }
        catch (Exception ex)
        {
            StatusText = "Error: " + ex.Message;
        }
        return reply;
    }

    private async Task GenerateSmartTitleAsync(Guid conversationId, string userContent, string assistantContent)
    {
        try
        {
            var newTitle = await _chatService.GenerateSmartTitleAsync(conversationId, userContent, assistantContent);
            // Invoke runs the update on the UI thread before the task completes.
            _dispatcher.Invoke(() =>
            {
                if (CurrentConversation?.Id == conversationId)
                    CurrentConversation.Title = newTitle;
                ConversationTitleUpdated?.Invoke(conversationId, newTitle);
            });
        }
        catch
        {
            // Non-critical — keep the current title
        }
    }

    [RelayCommand]
    private void StopGeneration() => _generationCts?.Cancel();

    /// <summary>
    /// Asks for a new conversation holding this one up to and including the message.
    /// </summary>
    [RelayCommand]
    private void ForkFromMessage(Message? message)
    {
        // Forking is blocked while streaming because the displayed messages get their stored ids
        // only at the reload after a reply.
        if (message is null || CurrentConversation is null || IsGenerating)
            return;
        ForkRequested?.Invoke(CurrentConversation.Id, message.Id);
    }

    [RelayCommand]
    private void CopyMessage(Message? message)
    {
        if (message is null || string.IsNullOrEmpty(message.Content))
            return;
        // Clipboard.SetText puts the text on the system clipboard.
        Clipboard.SetText(message.Content);
        StatusText = "Copied to clipboard";
    }
}
