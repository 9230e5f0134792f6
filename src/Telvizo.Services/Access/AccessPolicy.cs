using Telvizo.Core.Enums;
using Telvizo.Core.Models;
using Telvizo.Services.Licensing;

namespace Telvizo.Services.Access;

/// <summary>
/// The pure access decision over <see cref="AccessInputs"/>. A licence in effect comes first, then
/// a Belrorel plan that includes desktop apps and was confirmed within the offline grace, then the
/// 30-day trial; when none grants, Telvizo is read-only.
/// </summary>
public static class AccessPolicy
{
    /// <summary>How long a plan stays in force without a successful entitlement check.</summary>
    public const int OfflineGraceDays = 14;

    /// <summary>
    /// Whole trial days left: 30 on the first day, 1 in the last 24 hours, 0 from the instant the
    /// 30 days have passed. A clock before the trial start reads as a full trial, never more.
    /// </summary>
    public static int TrialDaysLeft(DateTime trialStartUtc, DateTime nowUtc)
    {
        var elapsedDays = (int)Math.Floor((nowUtc - trialStartUtc).TotalDays);
        return Math.Clamp(LicenseService.TrialDays - elapsedDays, 0, LicenseService.TrialDays);
    }

    public static AccessState Evaluate(AccessInputs inputs)
    {
        var trialDaysLeft = TrialDaysLeft(inputs.TrialStartUtc, inputs.NowUtc);

        if (inputs.LicenseInEffect)
        {
            return new AccessState
            {
                Mode = AccessMode.Full,
                Source = AccessSource.PermanentLicense,
                TrialDaysLeft = trialDaysLeft,
                LicenseMajorVersion = inputs.LicenseMajorVersion,
            };
        }

        var plan = inputs.SignedIn ? inputs.Entitlements : null;
        var graceEnds = plan?.CheckedAtUtc.AddDays(OfflineGraceDays);
        var planCurrent = graceEnds >= inputs.NowUtc;
        var planGrants = plan is not null && plan.Has(EntitlementSet.DesktopActivations) && !plan.ReadOnly;

        if (planGrants && planCurrent)
        {
            return new AccessState
            {
                Mode = AccessMode.Full,
                Source = AccessSource.BelrorelPlan,
                TrialDaysLeft = trialDaysLeft,
                PlanName = plan!.PlanName ?? "",
                OfflineDaysLeft = Math.Clamp((int)Math.Floor((graceEnds!.Value - inputs.NowUtc).TotalDays), 0, OfflineGraceDays),
            };
        }

        if (trialDaysLeft > 0)
        {
            return new AccessState
            {
                Mode = AccessMode.Full,
                Source = AccessSource.Trial,
                TrialDaysLeft = trialDaysLeft,
            };
        }

        return new AccessState
        {
            Mode = AccessMode.ReadOnly,
            Source = AccessSource.None,
            Cause = plan switch
            {
                null => ReadOnlyCause.TrialEnded,
                { ReadOnly: true } => ReadOnlyCause.PlanEnded,
                _ when !plan.Has(EntitlementSet.DesktopActivations) => ReadOnlyCause.PlanWithoutDesktopApps,
                _ => ReadOnlyCause.OfflineTooLong,
            },
            TrialDaysLeft = 0,
        };
    }
}
