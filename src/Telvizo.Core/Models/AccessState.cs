using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>The outcome of <c>IAccessGate.Current</c>: whether Telvizo may generate
/// (<see cref="CanGenerate"/>), and why not (<see cref="IsReadOnly"/>). Everything
/// the UI, sidebar and status bar show about access derives from one of these.</summary>
/// <remarks>
/// Has no clock in it: the wall-clock parts (<see cref="TrialDaysLeft"/>, offline days)
/// are computed by the gate beside it and merely carried here.
/// </remarks>
public sealed record AccessState
{
    /// <summary>Whether generation (new/regenerated/follow-up messages) is allowed.</summary>
    public AccessMode Mode { get; init; }

    /// <summary>Which of the access mechanisms produced <see cref="Mode"/>.</summary>
    public AccessSource Source { get; init; }

    /// <summary>The specific reason access is read-only; <see cref="ReadOnlyCause.None"/> iff it isn't.</summary>
    public ReadOnlyCause Cause { get; init; }

    /// <summary>Trial days remaining; 0 when expired. Carried from the trial gate so the UI
    /// doesn't need the clock.</summary>
    public int TrialDaysLeft { get; init; }

    /// <summary>The Belrorel plan's display name ("" if it didn't supply one).</summary>
    public string PlanName { get; init; } = "";

    /// <summary>Whole days of the offline grace allowance remaining, floored at 0; -1 when <see cref="Source"/> isn't the Belrorel plan.</summary>
    public int OfflineDaysLeft { get; init; } = -1;

    /// <summary>The Telvizo major version an active permanent license grants, or <see langword="null"/>
    /// when <see cref="Source"/> isn't a permanent license.</summary>
    public int? LicenseMajorVersion { get; init; }

    /// <summary>Whether new work may start. <see langword="false"/> while read-only.</summary>
    public bool CanGenerate => Mode == AccessMode.Full;

    /// <summary>Whether generation is blocked. Derived from <see cref="Mode"/>.</summary>
    public bool IsReadOnly => Mode == AccessMode.ReadOnly;

    /// <summary>Status-line text. Source-first — a permanent license states the Telvizo major, a plan its name, the trial its days left.</summary>
    public string StatusText => Source switch
    {
        AccessSource.PermanentLicense => $"Telvizo {LicenseMajorVersion ?? 1} – permanent license",
        AccessSource.BelrorelPlan => string.IsNullOrWhiteSpace(PlanName) ? "Belrorel plan" : $"Belrorel plan – {PlanName}",
        AccessSource.Trial => TrialDaysLeft == 1 ? "Trial – 1 day left" : $"Trial – {TrialDaysLeft} days left",
        _ => "Read-only – sign in or enter a key",
    };

    /// <summary>The modal/chip explanation of the read-only cause; the trial-ended text for any other cause.</summary>
    public string ReadOnlyExplanation => Cause switch
    {
        ReadOnlyCause.PlanWithoutDesktopApps => "Your Belrorel plan doesn't include desktop apps. Upgrade your plan, or use a Telvizo license key, to start new chats.",
        ReadOnlyCause.PlanEnded => "Your Belrorel plan has ended. Renew it, or use a Telvizo license key, to start new chats.",
        ReadOnlyCause.OfflineTooLong => "Telvizo couldn't confirm your Belrorel plan for more than 14 days. Connect to the internet and refresh, or use a Telvizo license key.",
        _ => "Your 30-day trial has ended, so Telvizo is read-only: you can still open, search and export your conversations and manage models. To start new chats, sign in with a Belrorel plan or enter a Telvizo license key.",
    };
}
