using Telvizo.Core.Enums;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// Backend pre-configurations for remote connections.
/// The user picks a backend, and the UI pre-fills the endpoint URL
/// and marks the model as a remote connection.
/// Label is the combo box display text.
/// </summary>
public record RemoteBackendOption(string Label, InferenceEngineKind Kind, string DefaultEndpointUrl)
{
    /// <summary>
    /// Sealed so that derived records cannot replace it; the combo box shows only the Label.
    /// </summary>
    public sealed override string ToString() => Label;
}
