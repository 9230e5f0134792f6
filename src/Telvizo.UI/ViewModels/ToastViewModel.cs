/*
 * Queues toast messages from any thread and shows them one at a time on the dispatcher captured at
 * construction. Each toast sets its message, level and colour, stays visible for three seconds,
 * then hides. After a 300 ms pause the next queued item is shown. A flag records whether a display
 * cycle is running, so a new request starts one only when idle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telvizo.Core.Enums;
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace Telvizo.UI.ViewModels;

public partial class ToastViewModel : ObservableObject
{
    private readonly Dispatcher _dispatcher;

    public ToastViewModel()
    {
        // Captures the constructing thread's dispatcher, so construct this on the UI thread; every
        // timer and property change runs there.
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private ToastLevel _level;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _levelColor = "#3B82F6";

    private DispatcherTimer? _dismissTimer;
    private bool _isShowing;
    private readonly ConcurrentQueue<(string Message, ToastLevel Level)> _queue = new();

    public void ShowToast(string message, ToastLevel level = ToastLevel.Info)
    {
        _queue.Enqueue((message, level));

        // Enqueueing may happen off the UI thread, but the idle check and start are marshalled
        // here so _isShowing is only read and written on the dispatcher.
        _dispatcher.InvokeAsync(() =>
        {
            if (!_isShowing)
            {
                ShowNext();
            }
        });
    }

    private void ShowNext()
    {
        if (!_queue.TryDequeue(out var item))
        {
            // An empty queue ends the cycle, letting the next ShowToast start a fresh one.
            _isShowing = false;
            return;
        }

        _isShowing = true;
        Message = item.Message;
        Level = item.Level;
        // Info and any unlisted level fall back to blue.
        LevelColor = item.Level switch
        {
            ToastLevel.Success => "#22C55E",
            ToastLevel.Warning => "#EAB308",
            ToastLevel.Error => "#EF4444",
            _ => "#3B82F6"
        };
        IsVisible = true;

        _dismissTimer?.Stop();
        _dismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _dismissTimer.Tick += (_, _) =>
        {
            _dismissTimer.Stop();
            IsVisible = false;

            // The short pause after hiding lets the hide take effect before the next message
            // replaces this one.
            var delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            delayTimer.Tick += (_, _) =>
            {
                delayTimer.Stop();
                ShowNext();
            };
            delayTimer.Start();
        };
        _dismissTimer.Start();
    }
}
