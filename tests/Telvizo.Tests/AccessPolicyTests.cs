/*
 * Checks AccessPolicy against a fixed trial start: days left in the trial, a permanent licence,
 * and a signed-in plan that must be checked recently enough and must grant desktop activations.
 * The helpers express every instant as days after that start.
 */
using Telvizo.Core.Enums;
using Telvizo.Core.Models;
using Telvizo.Services.Access;
using Xunit;

namespace Telvizo.Tests;

public class AccessPolicyTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Passing a plan is what marks the user as signed in. A licence always carries major version
    /// 1.
    /// </summary>
    private static AccessState Evaluate(double daysAfterStart, bool license = false, EntitlementSet? plan = null) =>
        AccessPolicy.Evaluate(new AccessInputs
        {
            NowUtc = Start.AddDays(daysAfterStart),
            TrialStartUtc = Start,
            LicenseInEffect = license,
            LicenseMajorVersion = license ? 1 : null,
            SignedIn = plan != null,
            Entitlements = plan,
        });

    private static EntitlementSet Plan(double checkedDaysAfterStart, bool desktop = true, bool readOnly = false) => new()
    {
        PlanName = "Pro",
        ReadOnly = readOnly,
        Granted = desktop ? new HashSet<string> { EntitlementSet.DesktopActivations } : new HashSet<string>(),
        CheckedAtUtc = Start.AddDays(checkedDaysAfterStart),
    };

    /// <summary>
    /// 29.5 days in still leaves 1 day, because the half day counts. 30 days leaves 0. A clock 3
    /// days before the start reports the full 30.
    /// </summary>
    [Theory]
    [InlineData(29.5, 1)]
    [InlineData(30, 0)]
    [InlineData(-3, 30)]
    public void Trial_days_count_down_to_zero_at_thirty_days(double days, int left)
    {
        Assert.Equal(left, AccessPolicy.TrialDaysLeft(Start, Start.AddDays(days)));
    }

    [Fact]
    public void A_licence_in_effect_grants_after_the_trial()
    {
        var state = Evaluate(400, license: true);
        Assert.True(state.CanGenerate);
        Assert.Equal(AccessSource.PermanentLicense, state.Source);
        Assert.Equal(1, state.LicenseMajorVersion);
    }

    [Fact]
    public void A_plan_grants_within_its_offline_grace()
    {
        // The plan was checked on day 90 and the clock reads day 100, so 10 days have passed. The
        // expected 4 days left puts the offline grace at 14 days from the last check.
        var state = Evaluate(100, plan: Plan(90));
        Assert.Equal(AccessSource.BelrorelPlan, state.Source);
        Assert.Equal(4, state.OfflineDaysLeft);
        Assert.Equal("Pro", state.PlanName);
    }

    /// <summary>
    /// Day 85 is 15 days back, which is past that grace. A plan without the desktop grant, or one
    /// marked read-only, gives its own cause even when it was checked one day earlier.
    /// </summary>
    [Theory]
    [InlineData(85, true, false, ReadOnlyCause.OfflineTooLong)]
    [InlineData(99, false, false, ReadOnlyCause.PlanWithoutDesktopApps)]
    [InlineData(99, true, true, ReadOnlyCause.PlanEnded)]
    public void A_plan_that_does_not_grant_gives_its_cause(double checkedDay, bool desktop, bool readOnly, ReadOnlyCause cause)
    {
        var state = Evaluate(100, plan: Plan(checkedDay, desktop, readOnly));
        Assert.False(state.CanGenerate);
        Assert.Equal(cause, state.Cause);
    }
}
