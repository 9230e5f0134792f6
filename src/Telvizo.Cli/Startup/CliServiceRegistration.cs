/*
 * Builds the CLI's dependency injection container. The SQLite DbContext and DbMigrator share one
 * database file in the application data folder. Repositories and per-operation services are
 * scoped, so they need a scope; model files, account, licensing, engines and tools are singletons.
 * Settings values such as ModelsPath are read once here, so later changes do not reach services
 * built in the same process. AccessService is registered once and also exposed as IAccessGate, so
 * both resolve to the same instance.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Infrastructure.Data;
using Telvizo.Infrastructure.FileSystem;
using System.Net.Http;
using Telvizo.Infrastructure.Repositories;
using Telvizo.Services.Account;
using Telvizo.Services.Access;
using Telvizo.Services.Chat;
using Telvizo.Services.Code;
using Telvizo.Services.HuggingFace;
using Telvizo.Services.Export;
using Telvizo.Services.Inference;
using Telvizo.Services.Inference.Sidecar;
using Telvizo.Services.Licensing;
using Telvizo.Services.ModelManagement;
using Telvizo.Services.Settings;
using Telvizo.Services.Tools;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Telvizo.Cli.Startup;

/// <summary>
/// Registers the CLI's services: the SQLite database and repositories, model files, account and
/// licensing, inference engines and the agent tools.
/// </summary>
public static class CliServiceRegistration
{
    public static void ConfigureServices(IServiceCollection services, string appDataPath,
        Core.Models.UserSettings userSettings, UserSettingsService settingsService)
    {
        // The database file lives directly in the application data folder that Main creates.
        var dbPath = Path.Combine(appDataPath, "telvizo.db");
        // The models path is captured here. ModelFileService keeps the value read at startup.
        var modelStoragePath = userSettings.ModelsPath;

        // Registering the existing instance gives commands the same settings service that Main
        // used to load settings.
        services.AddSingleton(settingsService);

        // Both the context and its options are scoped, so resolving the context outside a scope
        // fails. Main creates a scope for this reason.
        services.AddDbContext<TelvizoDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        // The migrator is given the same connection string as the context, so it works on the same
        // file.
        services.AddScoped(sp => new DbMigrator(
            $"Data Source={dbPath}",
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DbMigrator>>()));

        services.AddScoped<IChatRepository, ChatRepository>();
        services.AddScoped<IModelRepository, ModelRepository>();

        services.AddSingleton(sp => new ModelFileService(
            modelStoragePath,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ModelFileService>>()));

        services.AddSingleton<GgufMetadataReader>();

        // --- Account + licensing ---
        var endpoints = BelrorelEndpoints.FromEnvironment();
        services.AddSingleton(endpoints);
        services.AddSingleton<IMachineIdProvider, WindowsMachineIdProvider>();
        // The license service uses its own HttpClient with a 10-second timeout, separate from the
        // account client.
        services.AddSingleton<ILicenseService>(sp => new LicenseService(
            sp.GetRequiredService<IMachineIdProvider>(),
            new HttpClient { Timeout = TimeSpan.FromSeconds(10) },
            appDataPath,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LicenseService>>(),
            endpoints: endpoints));
        // On Windows, secrets go to a DPAPI store under the application data folder; on other
        // systems an in-memory store is used.
        services.AddSingleton<IAccountService>(sp => new AccountService(
            new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
            OperatingSystem.IsWindows() ? new DpapiSecretStore(appDataPath) : new InMemorySecretStore(),
            endpoints,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AccountService>>()));
        services.AddSingleton<AccessService>();
        // This forwarding registration makes IAccessGate resolve to the AccessService singleton
        // instead of a second instance.
        services.AddSingleton<IAccessGate>(sp => sp.GetRequiredService<AccessService>());

        // --- External engines ---
        // HF_ENDPOINT, when set, points the Hugging Face client at another hub.
        services.AddSingleton(_ => Environment.GetEnvironmentVariable("HF_ENDPOINT") is { Length: > 0 } hub
            ? new HttpClient { BaseAddress = new Uri(hub) } : new HttpClient());
        // The Hugging Face client receives the HttpClient singleton registered just above. That
        // client has a BaseAddress only when HF_ENDPOINT is non-empty.
        services.AddSingleton<IHuggingFaceClient>(sp => new HuggingFaceClient(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HuggingFaceClient>>(),
            appDataPath));

        // Six engines are registered under the same interface. Resolving
        // IEnumerable<IInferenceEngine> yields all six in this order, while resolving a single
        // IInferenceEngine yields the last one registered.
        services.AddSingleton<IInferenceEngine, LlamaInferenceEngine>();
        services.AddSingleton<IInferenceEngine, OnnxGenAiInferenceEngine>();
        services.AddSingleton<IInferenceEngine, VllmInferenceEngine>();
        services.AddSingleton<IInferenceEngine, ExLlamaV2InferenceEngine>();
        services.AddSingleton<IInferenceEngine, TensorRtLlmInferenceEngine>();
        services.AddSingleton<IInferenceEngine, IpiyaAiInferenceEngine>();

        services.AddSingleton<IInferenceEngineFactory, InferenceEngineFactory>();
        // This is a singleton; Main disposes it at exit if it implements IDisposable.
        services.AddSingleton<IInferenceService, RoutingInferenceService>();
        // These scoped services must be resolved from a scope, not from the root provider.
        services.AddScoped<IModelManager, ModelManagerService>();
        services.AddScoped<ChatService>();
        services.AddScoped<ExportService>();
        services.AddScoped<ContextCalculator>();

        // --- Agent tools (workspace operations) + executor ---
        services.AddSingleton<ITool, ReadFileTool>();
        // Like the engines, all eight tools are available together through IEnumerable<ITool>, in
        // registration order.
        services.AddSingleton<ITool, WriteFileTool>();
        services.AddSingleton<ITool, EditFileTool>();
        services.AddSingleton<ITool, DeleteFileTool>();
        services.AddSingleton<ITool, ListDirectoryTool>();
        services.AddSingleton<ITool, ProjectStructureTool>();
        services.AddSingleton<ITool, RunCommandTool>();
        services.AddSingleton<ITool, SearchCodeTool>();
        // The approval gate is console-based, matching the terminal front end.
        services.AddSingleton<IApprovalGate, Approval.ConsoleApprovalGate>();
        services.AddSingleton<ToolExecutor>();
        // IToolExecutor resolves to a wrapper that combines the concrete ToolExecutor with the
        // approval gate, while ToolExecutor itself stays resolvable as a separate singleton.
        services.AddSingleton<IToolExecutor>(sp => new ApprovalAwareToolExecutor(
            sp.GetRequiredService<ToolExecutor>(),
            sp.GetRequiredService<IApprovalGate>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ApprovalAwareToolExecutor>>()));
        // The code agent services are scoped, so each scope gets its own instances.
        services.AddScoped<CodeAgentService>();
        services.AddScoped<CodeChatService>();
    }
}
