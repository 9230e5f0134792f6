using System.Speech.Recognition;

namespace Telvizo.UI.Helpers;

/// <summary>
/// Dictation through the Windows speech recognizer and the default microphone.
/// </summary>
public sealed class SpeechRecognitionService
{
    private SpeechRecognitionEngine? _engine;

    /// <summary>
    /// Raised for each recognized phrase, on the recognizer's thread; callers marshal to the UI.
    /// </summary>
    public event Action<string>? TextRecognized;

    /// <summary>
    /// Returns false when no recognizer or microphone can be used, so the caller can say so.
    /// </summary>
    public bool StartListening()
    {
        if (_engine is not null)
            return true;
        SpeechRecognitionEngine? engine = null;
        try
        {
            engine = new SpeechRecognitionEngine();
            engine.LoadGrammar(new DictationGrammar());
            engine.SetInputToDefaultAudioDevice();
            engine.SpeechRecognized += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Result.Text))
                    TextRecognized?.Invoke(e.Result.Text);
            };
            engine.RecognizeAsync(RecognizeMode.Multiple);
            _engine = engine;
            return true;
        }
        catch (Exception)
        {
            engine?.Dispose();
            return false;
        }
    }

    public void StopListening()
    {
        if (_engine is null)
            return;
        _engine.RecognizeAsyncCancel();
        _engine.Dispose();
        _engine = null;
    }
}
