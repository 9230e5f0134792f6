/*
 * Runs a code-assistant chat: it holds the message list, input text, working folder and generation
 * flags that the view binds to, and sends the user's text to the code chat service, which streams
 * agent events back. A new chat stays pending until the first send creates the conversation and
 * raises ConversationCreated. The stream is read on a background task. Token text is batched and
 * posted to the UI thread roughly every 50 ms, while each tool call and result becomes its own
 * message and starts a fresh assistant message. One cancellation source links the stop, new-chat
 * and load actions to the running stream, and after a successful first exchange a title is
 * requested without waiting for it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Code;
using Telvizo.Services.Settings;
using Telvizo.UI.Helpers;
using Microsoft.Win32;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// ViewModel for Telvizo Code — AI programmer chat with tool calling and file exploration.
/// </summary>
public partial class CodeChatViewModel : ObservableObject
{
    private readonly CodeChatService _codeChatService;
    private readonly UserSettingsService _settingsService;
    /// <summary>
    /// Taken from the constructing thread; every change the background stream makes to bound
    /// properties or Messages is marshalled through it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly SpeechRecognitionService _speechService;
    /// <summary>
    /// Set only while a stream runs: created in StreamAgentResponseAsync and disposed and nulled in
    /// its finally, so StopGeneration, PrepareNewConversation and LoadConversation do nothing when
    /// idle.
    /// </summary>
    private CancellationTokenSource? _generationCts;

    // For lazy persistence: conversation is created when user sends first message
    private Guid? _pendingModelId;
    /// <summary>
    /// True from PrepareNewConversation until the first send; it lets CanSendMessage allow sending
    /// while CurrentConversation is still null.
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
    private string _workingDirectory = string.Empty;

    [ObservableProperty]
    private bool _isExecutingTool;

    [ObservableProperty]
    private string _executingToolName = string.Empty;

    [ObservableProperty]
    private bool _isModelLoading;

    [ObservableProperty]
    private string _loadingModelName = string.Empty;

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

    /// <summary>
    /// A send goes ahead only if this gate grants TryBeginGeneration; a refusal returns silently
    /// with the input left in place.
    /// </summary>
    private readonly IAccessGate _access;

    /// <summary>
    /// Raised after text is appended or messages are added, so the view can keep the newest output
    /// visible.
    /// </summary>
    public event Action? ScrollToBottomRequested;

    /// <summary>
    /// Raised when a new conversation has been created (first message sent).
    /// </summary>
    public event Action<Conversation>? ConversationCreated;

    /// <summary>
    /// Raised when a conversation title is updated by smart titling.
    /// </summary>
    public event Action<Guid, string>? ConversationTitleUpdated;

    public CodeChatViewModel(
        CodeChatService codeChatService,
        UserSettingsService settingsService,
        IAccessGate accessGate)
    {
        _access = accessGate;
        _codeChatService = codeChatService;
        _settingsService = settingsService;
        // CurrentDispatcher belongs to the calling thread, so the view model has to be built on
        // the UI thread for later marshalling to reach the UI.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _speechService = new SpeechRecognitionService();
        // The handler posts through the dispatcher before it touches InputText.
        _speechService.TextRecognized += OnSpeechTextRecognized;

        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);

        GettingStartedText = "Start a code session by setting a directory, selecting a model, " +
            "and describing what you'd like to build or debug. " +
            "The AI can read, write, and edit files in your project.";

        ShowGettingStarted = _settingsService.Current.ShowGettingStarted;
        _settingsService.SettingsChanged += OnSettingsChanged;
    }

    private void OnSettingsChanged()
    {
        // Posted rather than run inline, so the properties change on the dispatcher thread
        // whichever thread raised the event.
        _dispatcher.BeginInvoke(() =>
        {
            // The greeting is recomputed only while the chat is empty.
            if (!HasMessages)
                GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
            ShowGettingStarted = _settingsService.Current.ShowGettingStarted;
        });
    }

    partial void OnInputTextChanged(string value)
    {
        // CanSendMessage reads InputText, so the send button's state is re-evaluated on each edit.
        SendMessageCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsGeneratingChanged(bool value)
    {
        SendMessageCommand.NotifyCanExecuteChanged();
        // The rate display clears when generation ends, including after a stop or an error.
        if (!value) TokensPerSecond = string.Empty;
    }

    /// <summary>
    /// Prepare the UI for a new conversation. Clears state and sets the model;
    /// the conversation is persisted lazily on the first message.
    /// </summary>
    public void PrepareNewConversation(Guid? modelId)
    {
        // Cancels any running stream; that stream's finally block still resets the flags and
        // disposes the source.
        _generationCts?.Cancel();
        CurrentConversation = null;
        Messages.Clear();
        InputText = string.Empty;
        _pendingModelId = modelId;
        _isPendingNewChat = true;
        HasMessages = false;
        GreetingText = GreetingHelper.GetGreeting(_settingsService.Current.DisplayName);
        // _isPendingNewChat is a plain field, so the command has to be told that its CanExecute
        // inputs changed.
        SendMessageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Load an existing conversation.
    /// </summary>
    public void LoadConversation(Conversation conversation)
    {
        // As in PrepareNewConversation, a running stream is cancelled so it stops writing into
        // the list replaced below.
        _generationCts?.Cancel();
        _isPendingNewChat = false;
        _pendingModelId = null;
        CurrentConversation = conversation;
        Messages.Clear();
        // A null message list leaves the view empty instead of throwing.
        if (conversation.Messages is not null)
        {
            foreach (var message in conversation.Messages)
                Messages.Add(message);
        }
        // A null folder becomes empty, and SendMessageAsync then refuses to send until a folder is
        // chosen.
        WorkingDirectory = conversation.WorkingDirectory ?? string.Empty;
        HasMessages = Messages.Count > 0;
        ScrollToBottomRequested?.Invoke();
        SendMessageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void BrowseWorkingDirectory()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Working Directory"
        };

        // ShowDialog returns a nullable bool; only true means a folder was picked.
        if (dialog.ShowDialog() == true)
        {
            WorkingDirectory = dialog.FolderName;
        }
    }

    [RelayCommand]
    private void OpenInExplorer()
    {
        if (string.IsNullOrWhiteSpace(WorkingDirectory))
            return;

        try
        {
            // With shell execute on, passing a folder path opens it in the shell's file browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = WorkingDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failures are reported in the status line, not thrown.
            StatusText = "Error opening explorer: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSendMessage))]
    private async Task SendMessageAsync()
    {
        // Rechecked here because the command can be run without its CanExecute being consulted.
        if (string.IsNullOrWhiteSpace(InputText))
            return;

        if (string.IsNullOrWhiteSpace(WorkingDirectory))
        {
            StatusText = "Please select a working directory first";
            return;
        }

        if (!_access.TryBeginGeneration())
            return;

        // Clearing InputText before the first await makes CanSendMessage false at once, so the
        // same text can't be sent twice before IsGenerating is set.
        var userText = InputText.Trim();
        InputText = string.Empty;

        var isFirstMessage = false;

        // Lazy persistence: create conversation on first message
        if (_isPendingNewChat)
        {
            // The model selected now takes precedence over the one passed to
            // PrepareNewConversation.
            var modelId = CurrentModel?.Id ?? _pendingModelId;
            var conversation = await _codeChatService.CreateConversationAsync(
                modelId,
                WorkingDirectory,
                ConversationType.Code);

            CurrentConversation = conversation;
            _isPendingNewChat = false;
            _pendingModelId = null;
            // Marks this as the first exchange, so a title is requested once the reply succeeds.
            isFirstMessage = true;

            ConversationCreated?.Invoke(conversation);
            // _isPendingNewChat just changed and CanSendMessage depends on it.
            SendMessageCommand.NotifyCanExecuteChanged();
        }

        // Reached only when there is neither a loaded conversation nor a pending one.
        if (CurrentConversation is null)
            return;

        // Update working directory if it changed
        if (CurrentConversation.WorkingDirectory != WorkingDirectory)
            CurrentConversation.WorkingDirectory = WorkingDirectory;

        // Add user message
        var userMessage = new Message
        {
            ConversationId = CurrentConversation.Id,
            Role = MessageRole.User,
            Content = userText
        };
        // The user message goes only into the bound list here; the service receives the text
        // separately as userText.
        Messages.Add(userMessage);
        HasMessages = true;
        ScrollToBottomRequested?.Invoke();

        // Awaited so the command stays busy until the stream finishes.
        await StreamAgentResponseAsync(userText, isFirstMessage);
    }

    /// <summary>
    /// Adds an empty assistant message and fills it from the service's event stream, which is read
    /// on a thread-pool task. Tool events insert tool-call and tool-result messages and then start
    /// a new assistant message, so one user turn can produce several assistant messages.
    /// Cancellation and errors are caught here, the flags are reset in finally, and a successful
    /// first exchange starts title generation without awaiting it.
    /// </summary>
    private async Task StreamAgentResponseAsync(string userText, bool isFirstMessage = false)
    {
        if (CurrentConversation is null)
            return;

        // Captured so that all messages and the title request target this conversation even if
        // CurrentConversation changes mid-stream.
        var conversationId = CurrentConversation.Id;
        var currentAssistantMessage = new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.Assistant,
            Content = string.Empty,
            ModelName = CurrentModel?.DisplayName
        };

        Messages.Add(currentAssistantMessage);
        IsGenerating = true;
        // A new source for each stream; StopGeneration cancels whichever one this field holds.
        _generationCts = new CancellationTokenSource();

        // Feeds the tokens-per-second figure; it is restarted at each tool result, so the rate
        // covers only the current segment.
        var sw = Stopwatch.StartNew();

        int tokenCount = 0;

        var generationSucceeded = false;
        // Kept outside the worker so a stop or an error can still show the tokens it holds.
        var tokenBuffer = new System.Text.StringBuilder();
        try
        {
            // Enumeration runs off the UI thread, and every UI change inside goes through
            // _dispatcher.
            await Task.Run(async () =>
            {
                long lastFlushTime = Stopwatch.GetTimestamp();
                // Frequency is ticks per second, so a 10,000,000 Hz counter gives 500,000 ticks,
                // which is 50 ms.
                long flushInterval = Stopwatch.Frequency / 20; // 50ms

                // Takes the buffer text, token count and elapsed time before posting, because the
                // worker keeps appending while the posted delegate waits; for example, 120 tokens
                // in 4 s shows "30.0 tok/s".
                void FlushTokenBuffer(long now)
                {
                    lastFlushTime = now;
                    var flushed = tokenBuffer.ToString();
                    tokenBuffer.Clear();
                    var count = tokenCount;
                    var elapsed = sw.Elapsed.TotalSeconds;
                    // Posted without waiting, so the UI thread does not slow the reading of
                    // tokens.
                    _dispatcher.BeginInvoke(() =>
                    {
                        // The reference is null once Done has run, and then the text is not shown.
                        if (currentAssistantMessage is not null)
                            currentAssistantMessage.Content += flushed;
                        if (elapsed > 0)
                            TokensPerSecond = $"{count / elapsed:F1} tok/s";
                        ScrollToBottomRequested?.Invoke();
                    });
                }

                // The same token goes to the service and is also checked at every event below.
                await foreach (var evt in _codeChatService.SendMessageAsync(
                    conversationId, userText, _generationCts.Token))
                {
                    // Events that arrive after a cancel (a tool that was still running) are not shown.
                    _generationCts.Token.ThrowIfCancellationRequested();
                    // Event types not handled here are ignored.
                    switch (evt.Type)
                    {
                        case AgentEventType.Token:
                            tokenCount++;
                            tokenBuffer.Append(evt.Text);

                            var now = Stopwatch.GetTimestamp();
                            // A flush happens only when a token arrives after the interval, so
                            // text that arrives just before a pause waits for the next token or a
                            // later flush point.
                            if (now - lastFlushTime >= flushInterval)
                                FlushTokenBuffer(now);
                            break;

                        case AgentEventType.ToolCallStart:
                            if (tokenBuffer.Length > 0)
                            {
                                var pendingToolText = tokenBuffer.ToString();
                                tokenBuffer.Clear();
                                // Invoke waits, so the buffered text is in Content before the
                                // markup scan below.
                                _dispatcher.Invoke(() =>
                                {
                                    if (currentAssistantMessage is not null)
                                        currentAssistantMessage.Content += pendingToolText;
                                    ScrollToBottomRequested?.Invoke();
                                });
                            }

                            _dispatcher.Invoke(() =>
                            {
                                IsExecutingTool = true;
                                ExecutingToolName = evt.ToolName ?? "unknown";
                                StatusText = $"Tool call {evt.Iteration}/{evt.MaxIterations}: {evt.ToolName}";

                                // Strip raw tool call markup from the assistant message.
                                // The model sometimes emits tool call JSON as part of its text
                                // response before the parser detects it. When the actual tool
                                // call is confirmed, we remove the stale markup and show the
                                // clean tool call UI.
                                if (currentAssistantMessage is not null)
                                {
                                    var content = currentAssistantMessage.Content;
                                    // Searches in order for "<tool_call>", "tool_call" followed by
                                    // a line break, and then a name tag for this tool, and the
                                    // first hit wins. Everything from the hit onward is cut, so
                                    // "Let me read it.\n<tool_call>{...}" becomes "Let me read
                                    // it.".
                                    var markupIndex = content.IndexOf("<tool_call>", StringComparison.Ordinal);
                                    if (markupIndex < 0)
                                        markupIndex = content.IndexOf("tool_call\n", StringComparison.Ordinal);
                                    if (markupIndex < 0)
                                        markupIndex = content.IndexOf("tool_call\r", StringComparison.Ordinal);
                                    // Also strip inline <name>toolname</name> tags the model may emit
                                    if (markupIndex < 0 && evt.ToolName is not null)
                                        markupIndex = content.IndexOf($"<name>{evt.ToolName}</name>", StringComparison.Ordinal);

                                    if (markupIndex >= 0)
                                    {
                                        var cleaned = content[..markupIndex].TrimEnd();
                                        currentAssistantMessage.Content = cleaned;
                                        // If nothing is left, the message is removed from the
                                        // list, but the reference stays set until the ToolResult
                                        // case replaces it.
                                        if (string.IsNullOrWhiteSpace(cleaned))
                                            Messages.Remove(currentAssistantMessage);
                                    }
                                }

                                var toolMessage = new Message
                                {
                                    ConversationId = conversationId,
                                    Role = MessageRole.Assistant,
                                    Content = $"Calling tool: {evt.ToolName}",
                                    IsToolCall = true,
                                    ToolName = evt.ToolName,
                                    ToolCallId = evt.ToolCallId,
                                    ToolArguments = evt.ToolArguments != null 
                                        ? string.Join("\n", evt.ToolArguments.Select(kv => $"{kv.Key}: {kv.Value}"))
                                        : null
                                };
                                Messages.Add(toolMessage);
                                ScrollToBottomRequested?.Invoke();
                            });
                            break;

                        // Closes the tool call with a result message, then opens a new assistant
                        // message and resets the token count and stopwatch so the rate covers only
                        // the new segment.
                        case AgentEventType.ToolResult:
                            _dispatcher.Invoke(() =>
                            {
                                IsExecutingTool = false;
                                ExecutingToolName = string.Empty;

                                var resultMessage = new Message
                                {
                                    ConversationId = conversationId,
                                    Role = MessageRole.Tool,
                                    Content = evt.Text,
                                    IsToolResult = true,
                                    ToolName = evt.ToolName,
                                    ToolCallId = evt.ToolCallId
                                };
                                Messages.Add(resultMessage);

                                // Start a new assistant message for the continued response
                                currentAssistantMessage = new Message
                                {
                                    ConversationId = conversationId,
                                    Role = MessageRole.Assistant,
                                    Content = string.Empty,
                                    ModelName = CurrentModel?.DisplayName
                                };
                                Messages.Add(currentAssistantMessage);
                                tokenCount = 0;
                                sw.Restart();
                                ScrollToBottomRequested?.Invoke();
                            });
                            // Runs after Invoke returns; any text buffered since the tool call
                            // started is dropped, not shown.
                            tokenBuffer.Clear();
                            // Resetting the flush time makes the first flush of the new segment
                            // wait a full interval.
                            lastFlushTime = Stopwatch.GetTimestamp();
                            break;

                        // An error event does not end the loop; its text is appended to the
                        // current message and streaming goes on.
                        case AgentEventType.Error:
                            _dispatcher.Invoke(() =>
                            {
                                StatusText = "Agent error: " + evt.ErrorMessage;
                                if (currentAssistantMessage is not null)
                                    currentAssistantMessage.Content += $"\n[Error: {evt.ErrorMessage}]";
                            });
                            break;

                        // Done writes out pending text, drops the assistant message if it is
                        // blank, and nulls the reference so later flushes skip it.
                        case AgentEventType.Done:
                            // Flush any remaining tokens before finishing
                            if (tokenBuffer.Length > 0)
                            {
                                var pendingDone = tokenBuffer.ToString();
                                tokenBuffer.Clear();
                                _dispatcher.Invoke(() =>
                                {
                                    if (currentAssistantMessage is not null)
                                        currentAssistantMessage.Content += pendingDone;
                                });
                            }
                            // Remove trailing empty assistant message (defensive against ghost messages)
                            _dispatcher.Invoke(() =>
                            {
                                if (currentAssistantMessage is not null &&
                                    string.IsNullOrWhiteSpace(currentAssistantMessage.Content))
                                {
                                    Messages.Remove(currentAssistantMessage);
                                }
                                currentAssistantMessage = null;
                            });
                            break;
                    }
                }

                // Flush remaining buffer if the loop exits without Done
                if (tokenBuffer.Length > 0)
                {
                    var remaining = tokenBuffer.ToString();
                    var finalCount = tokenCount;
                    var finalElapsed = sw.Elapsed.TotalSeconds;
                    _dispatcher.Invoke(() =>
                    {
                        if (currentAssistantMessage is not null)
                            currentAssistantMessage.Content += remaining;
                        if (finalElapsed > 0)
                            TokensPerSecond = $"{finalCount / finalElapsed:F1} tok/s";
                        ScrollToBottomRequested?.Invoke();
                    });
                }
            });
            // Set only when the worker finished without an exception, so a stop or an error
            // suppresses title generation.
            generationSucceeded = true;
        }
        catch (OperationCanceledException)
        {
            StatusText = "Generation stopped";
            // Text still in the buffer was never flushed, so it is appended here so the partial
            // reply stays visible.
            if (currentAssistantMessage is not null)
                currentAssistantMessage.Content += tokenBuffer.ToString();
        }
        catch (Exception ex)
        {
            StatusText = "Error: " + ex.Message;
            if (currentAssistantMessage is not null)
                currentAssistantMessage.Content += $"{tokenBuffer}\n[Error: {ex.Message}]";
        }
        finally
        {
            // The flags are reset on every exit path, so a stop during a tool run doesn't leave
            // IsExecutingTool set.
            sw.Stop();
            IsGenerating = false;
            IsExecutingTool = false;
            ExecutingToolName = string.Empty;
            // Disposed and nulled, so a later Stop with no stream running does nothing.
            _generationCts?.Dispose();
            _generationCts = null;
            SendMessageCommand.NotifyCanExecuteChanged();
        }

        // Generate smart title after first message pair (fire-and-forget)
        if (generationSucceeded && isFirstMessage)
        {
            // Takes the last assistant message that is not a tool call; after tool use this is the
            // final segment of the reply, not the first.
            var assistantReply = Messages.LastOrDefault(m => m.Role == MessageRole.Assistant && !m.IsToolCall);
            if (assistantReply is not null)
                _ = GenerateSmartTitleAsync(conversationId, userText, assistantReply.Content);
        }
    }

    /// <summary>
    /// Asks the service for a title. On the dispatcher it applies the title only if the same
    /// conversation is still current, but it raises ConversationTitleUpdated either way so other
    /// views can update their entry.
    /// </summary>
    private async Task GenerateSmartTitleAsync(Guid conversationId, string userContent, string assistantContent)
    {
        try
        {
            var newTitle = await _codeChatService.GenerateSmartTitleAsync(
                conversationId, userContent, assistantContent);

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

    /// <summary>
    /// Sending needs an idle state, non-blank input, and either a loaded conversation or a pending
    /// new one.
    /// </summary>
    private bool CanSendMessage()
    {
        return !IsGenerating && !string.IsNullOrWhiteSpace(InputText) &&
               (CurrentConversation is not null || _isPendingNewChat);
    }

    [RelayCommand]
    private void StopGeneration()
    {
        // The stream loop checks this token at each event, and the service receives the same
        // token.
        _generationCts?.Cancel();
    }

    [RelayCommand]
    private void ToggleVoiceInput()
    {
        // IsListening reflects only toggles made through this command.
        if (IsListening)
        {
            _speechService.StopListening();
            IsListening = false;
        }
        else
        {
            // On a false result IsListening stays false and the status line reports it.
            var started = _speechService.StartListening();
            if (started)
            {
                IsListening = true;
            }
            else
            {
                StatusText = "Speech recognition unavailable";
            }
        }
    }

    private void OnSpeechTextRecognized(string text)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // A space is added between pieces unless the input is empty or already ends in one, so
            // "fix the" plus "bug" gives "fix the bug".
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
    private void CopyMessage(Message? message)
    {
        // A null message or empty content leaves the clipboard and the status untouched.
        if (message is null || string.IsNullOrEmpty(message.Content))
            return;
        Clipboard.SetText(message.Content);
        StatusText = "Copied to clipboard";
    }
}
