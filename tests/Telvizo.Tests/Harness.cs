/*
 * Gives each test its own temporary config root and two ways into it. Run launches the built CLI
 * with dotnet under that root, and BuildHostAsync builds the CLI's service registration in-process
 * over the same app-data folder. A tiny GGUF model is generated once per test process by a Python
 * script and shared. Dispose deletes the temporary root.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvizo.Cli.Startup;
using Telvizo.Infrastructure.Data;
using Telvizo.Services.Settings;

namespace Telvizo.Tests;

/// <summary>
/// One isolated install: its own XDG_CONFIG_HOME, the CLI run as a user runs it, and the CLI's
/// composition root in-process for arranging data.
/// </summary>
public sealed class Harness : IDisposable
{
    public string ConfigHome { get; } = Directory.CreateTempSubdirectory("telvizo-test-").FullName;
    /// <summary>
    /// App data sits in a Telvizo folder under the config home; Root is the config home itself,
    /// which tests use for scratch files.
    /// </summary>
    public string AppData => Path.Combine(ConfigHome, "Telvizo");
    public string Root => ConfigHome;

    private static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Lazy runs the Python generation at most once per process, on first use, even when tests read
    /// TinyGguf concurrently.
    /// </summary>
    private static readonly Lazy<string> TinyGgufPath = new(() => MakeTinyGguf());

    /// <summary>A tiny random-weight llama GGUF (trained context 32768, so replies never overflow it).</summary>
    public static string TinyGguf => TinyGgufPath.Value;

    public record Result(int Code, string Out, string Err);

    public Result Run(string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = ConfigHome,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "telvizo.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_CONFIG_HOME"] = ConfigHome;
        // The repo's stubs/bin folder goes first on PATH, so programs the CLI looks up are found
        // there before system ones.
        psi.Environment["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        // Env is applied last, so its entries override the two variables set above.
        foreach (var (k, v) in Env) psi.Environment[k] = v;

        using var p = Process.Start(psi)!;
        // Both streams are drained asynchronously before stdin is written and the wait begins, so
        // a full pipe cannot stall the child.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (stdin != null) p.StandardInput.Write(stdin);
        // Closing stdin signals end of input, even when none was given.
        p.StandardInput.Close();
        // After three minutes the whole process tree is killed and the run fails with the command
        // in the message.
        if (!p.WaitForExit(TimeSpan.FromMinutes(3)))
        {
            p.Kill(true);
            throw new TimeoutException($"telvizo {string.Join(' ', args)} did not finish");
        }
        return new Result(p.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>Extra environment for CLI runs.</summary>
    public Dictionary<string, string> Env { get; } = new();

    /// <summary>The CLI's own composition root over this install, with the database created.</summary>
    public async Task<IHost> BuildHostAsync()
    {
        Directory.CreateDirectory(AppData);
        var settingsService = new UserSettingsService(AppData);
        var settings = await settingsService.LoadAsync();
        var host = Host.CreateDefaultBuilder()
            .ConfigureServices(s => CliServiceRegistration.ConfigureServices(s, AppData, settings, settingsService))
            .Build();
        using var scope = host.Services.CreateScope();
        // The database is created first and then passed through DbMigrator, in a scope disposed
        // before the host is returned.
        await scope.ServiceProvider.GetRequiredService<TelvizoDbContext>().Database.EnsureCreatedAsync();
        await scope.ServiceProvider.GetRequiredService<DbMigrator>().EnsureSchemaUpToDateAsync();
        return host;
    }

    public static string Python(string script, params string[] args)
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(script);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["CTX"] = "32768";
        using var p = Process.Start(psi)!;
        // Stdout is read fully before stderr; on a non-zero exit the combined text becomes the
        // exception message.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(output);
        return output;
    }

    public static string RepoPath(params string[] parts) => Path.Combine([RepoRoot, .. parts]);

    private static string MakeTinyGguf()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("telvizo-gguf-").FullName, "tiny.gguf");
        Python(Path.Combine(AppContext.BaseDirectory, "data", "make_tiny_gguf.py"), path);
        return path;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the first folder holding Telvizo.sln.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Telvizo.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Telvizo.sln not found above the test folder.");
    }

    public void Dispose()
    {
        try { Directory.Delete(ConfigHome, true); } catch { }
    }
}
