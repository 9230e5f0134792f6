using System;
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>The ONE place Telvizo asks whether new work may start — the single answer read by the
/// UI, the sidebar "trial days left" chip and the status bar.</summary>
public interface IAccessGate
{
    /// <summary>The current answer (never null).</summary>
    AccessState Current { get; }

    /// <summary>Convenience for the common check — <c>Current.CanGenerate</c>.</summary>
    bool CanGenerate { get; }

    /// <summary>The guarded transition for a NEW generation. False = blocked —
    /// <see cref="GenerationBlocked"/> is raised and the caller stops.</summary>
    bool TryBeginGeneration();

    /// <summary>Raised after <see cref="Current"/> changed (refresh or status flip).</summary>
    event EventHandler Changed;

    /// <summary>Raised when a start attempt was refused because access is read-only — the
    /// application shows the account-access view over the chat area.</summary>
    event EventHandler GenerationBlocked;
}
