using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Models;
using Telvizo.Services.Chat;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// One selectable engine-kind option.
/// Label is the user-visible string; Value is the underlying enum.
/// </summary>
public record EngineKindOption(string Label, InferenceEngineKind? Value)
{
    /// <summary>
    /// Overridden so lists and combo boxes display the label instead of the record's generated
    /// member dump; sealed keeps derived records from replacing it.
    /// </summary>
    public sealed override string ToString() => Label;
}
