/*
 * Backs a dialog for describing a remote inference endpoint: the user picks one of a fixed list of
 * backends and enters a display name, endpoint URL, model name and API key. Picking a backend
 * swaps in that backend's default URL unless the user has typed a custom one. IsValid has no
 * backing field, so the change hooks for the three fields it reads raise its notification by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telvizo.Core.Enums;

namespace Telvizo.UI.ViewModels;

public partial class RemoteModelDialogViewModel : ObservableObject
{
    // ── Bindable properties ────────────────────────────────────────────

    [ObservableProperty]
    private RemoteBackendOption _selectedBackend;

    /// <summary>
    /// Has no initializer here; the constructor seeds it from the first backend option.
    /// </summary>
    [ObservableProperty]
    private string _endpointUrl;

    // ── Computed ───────────────────────────────────────────────────────

    public bool IsValid =>
        !string.IsNullOrWhiteSpace(DisplayName) &&
        !string.IsNullOrWhiteSpace(EndpointUrl) &&
        !string.IsNullOrWhiteSpace(ModelName);

    // ── Backend options ────────────────────────────────────────────────

    public RemoteBackendOption[] BackendOptions { get; } =
    [
        new(
            Label:              "vLLM",
            Kind:               InferenceEngineKind.VLlm,
            DefaultEndpointUrl: "http://localhost:8000"),

        new(
            Label:              "ExLlamaV2 (TabbyAPI)",
            Kind:               InferenceEngineKind.ExLlamaV2,
            DefaultEndpointUrl: "http://localhost:5000"),

        new(
            Label:              "TensorRT-LLM (Triton / NIM)",
            Kind:               InferenceEngineKind.TensorRtLlm,
            DefaultEndpointUrl: "http://localhost:8000"),

        new(
            Label:              "Ipiya AI",
            Kind:               InferenceEngineKind.PelrenoAi,
            DefaultEndpointUrl: "http://localhost:11434"),
    ];

    // ── Bindable properties (continued) ──────────────────────────────

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _modelName = string.Empty;

    /// <summary>
    /// IsValid ignores this field, so it may stay empty.
    /// </summary>
    [ObservableProperty]
    private string _apiKey = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    // ── Constructor ────────────────────────────────────────────────────

    public RemoteModelDialogViewModel()
    {
        // Default to the first backend option
        _selectedBackend = BackendOptions[0];
        _endpointUrl = _selectedBackend.DefaultEndpointUrl;
    }

    // ── Partial hooks ─────────────────────────────────────────────────

    partial void OnSelectedBackendChanged(RemoteBackendOption value)
    {
        // When backend changes, update URL to that backend's default if the
        // current URL is empty or matches another backend's default.
        if (string.IsNullOrEmpty(EndpointUrl) ||
            BackendOptions.Any(b => b.DefaultEndpointUrl == EndpointUrl))
        {
            EndpointUrl = value.DefaultEndpointUrl;
        }
    }

    /// <summary>
    /// Without these notifications, bindings to IsValid would not refresh as the user types.
    /// </summary>
    partial void OnDisplayNameChanged(string value) =>
        OnPropertyChanged(nameof(IsValid));

    partial void OnEndpointUrlChanged(string value) =>
        OnPropertyChanged(nameof(IsValid));

    partial void OnModelNameChanged(string value) =>
        OnPropertyChanged(nameof(IsValid));
}
