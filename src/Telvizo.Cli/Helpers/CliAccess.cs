/*
 * Decides whether a CLI command may generate, and otherwise refuses with a read-only notice and an
 * exit code. EnsureCanGenerateAsync loads the access state first. If that denies generation and an
 * account is signed in, it refreshes entitlements once, limited to 15 seconds, and checks again.
 * On refusal it prints the notice and stores ReadOnlyExitCode in the static ExitCode. Main returns
 * that value in place of the command's own result.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Access;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;


namespace Telvizo.Cli.Helpers;

public static class CliAccess
{
    /// <summary>
    /// Main returns this value instead of the command's exit code once any call below has refused.
    /// </summary>
    public const int ReadOnlyExitCode = 3;

    /// <summary>Set by commands when they refuse to run in read-only; Main returns it.</summary>
    public static int? ExitCode { get; private set; }

    /// <summary>
    /// True when generation is allowed. In read-only, a signed-in account asks the account server
    /// once whether its entitlements changed; if they did, the caller proceeds as licensed.
    /// </summary>
    public static async Task<bool> EnsureCanGenerateAsync(IHost host, TextWriter? output = null)
    {
        var access = host.Services.GetRequiredService<AccessService>();
        // Access state is loaded on every call, before CanGenerate is read.
        await access.LoadAsync();
        if (access.CanGenerate)
            return true;

        var account = host.Services.GetRequiredService<IAccountService>();
        if (account.IsSignedIn)
        {
            // A timeout cancels the refresh after 15 seconds. The cancellation is swallowed, so a
            // slow server ends in the read-only message rather than an exception. Other exceptions
            // from the refresh still propagate.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                await account.RefreshEntitlementsAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            // This is checked again whether the refresh completed or was cancelled.
            if (access.CanGenerate)
                return true;
        }

        WriteReadOnlyMessage(access, output ?? Console.Error);
        // Only this line sets ExitCode, and nothing clears it, so it stays set for the rest of the
        // process.
        ExitCode = ReadOnlyExitCode;
        return false;
    }

    /// <summary>
    /// Prints the status text and explanation from the gate's current state, followed by fixed
    /// guidance lines. Callers choose the writer; EnsureCanGenerateAsync defaults it to standard
    /// error.
    /// </summary>
    public static void WriteReadOnlyMessage(IAccessGate access, TextWriter output)
    {
        var state = access.Current;
        output.WriteLine($"Telvizo is read-only ({state.StatusText}).");
        output.WriteLine(state.ReadOnlyExplanation);
        output.WriteLine();
        output.WriteLine("  Sign in with Belrorel:  open the Telvizo app > Help > Account & License");
        output.WriteLine("  See plans:              https://belrorel.example/Pricing");
        output.WriteLine("  Buy a license key:      https://belrorel.example/Home/Telvizo");
        output.WriteLine("  Enter a license key:    open the Telvizo app > Help > Account & License");
        output.WriteLine();
        output.WriteLine("'telvizo conversations ...' (list, show, delete) and 'telvizo models ...' still work.");
    }
}
