/*
 * Builds the app's dependency-injection container in one pass: SQLite data access, model file
 * storage, account, licensing and update clients, Hugging Face access, the inference backends with
 * their factory and router, chat, code tools, image and video generation, and the view models.
 * ConfigureServices has to run before the service provider is built. Singletons are shared
 * app-wide, while the DbContext, repositories and chat services live once per scope and view
 * models are created fresh on every resolve. The models path is read at registration time, but the
 * images and videos paths are read only when the diffusion service is first resolved.
 */
using System;
using System.IO;
using System.Net.Http;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.Data;
using Telvizo.Infrastructure.FileSystem;
using Telvizo.Infrastructure.Repositories;
using Telvizo.Services.Chat;
using Telvizo.Services.Code;
using Telvizo.Services.Export;
using Telvizo.Services.HuggingFace;
using Telvizo.Services.Image;
using Telvizo.Services.Inference;
using Telvizo.Services.Inference.Sidecar;
using Telvizo.Services.ModelManagement;
using Telvizo.Services.Personas;
using Telvizo.Services.Tools;
using Telvizo.Services.Account;
using Telvizo.Services.Licensing;
using Telvizo.Services.Settings;
using Telvizo.Services.Updates;
using Telvizo.Services.Video;
using Telvizo.UI.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AccessService = Telvizo.Services.Access.AccessService;

namespace Telvizo.App.Startup;

/// <summary>Composition root. Wires the local-AI boundary end to end.</summary>
public static class ServiceRegistration
{
    /// <summary>
    /// appDataPath is the root for the database file, license state, the secret store and the
    /// Hugging Face client's data. The settingsService instance is registered as given, so every
    /// consumer shares it.
    /// </summary>
    public static void ConfigureServices(
        IServiceCollection services,
        string appDataPath,
        UserSettings userSettings,
        UserSettingsService settingsService)
    {
        // DbContext and DbMigrator both build their connection strings from this one path, so
        // migrations run against the same file the repositories read.
        var dbPath = Path.Combine(appDataPath, "telvizo.db");
        var modelStoragePath = userSettings.ModelsPath;

        // ---- Data access -----------------------------------------------
        services.AddSingleton(settingsService);
        // Both the context and its options are scoped, so each scope gets its own context.
        // Anything that depends on the repositories must also be scoped or transient, not
        // singleton.
        services.AddDbContext<TelvizoDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        // DbMigrator gets the raw connection string rather than the DbContext.
        services.AddScoped(sp => new DbMigrator($"Data Source={dbPath}", sp.GetRequiredService<ILogger<DbMigrator>>()));
        services.AddScoped<IChatRepository, ChatRepository>();
        services.AddScoped<IModelRepository, ModelRepository>();
        services.AddScoped<IPersonaRepository, PersonaRepository>();

        // ---- File system / metadata ------------------------------------
        services.AddSingleton(sp => new ModelFileService(modelStoragePath, sp.GetRequiredService<ILogger<ModelFileService>>()));
        services.AddSingleton<GgufMetadataReader>();

        // ---- Product account / licensing / updates -------------------------
        var endpoints = BelrorelEndpoints.FromEnvironment();
        // This same endpoints instance is passed directly into LicenseService and AccountService,
        // and it is also resolvable on its own.
        services.AddSingleton(endpoints);
        services.AddSingleton<IMachineIdProvider, WindowsMachineIdProvider>();
        // Each factory creates its own HttpClient with its own timeout. That client lives as long
        // as the singleton that holds it.
        services.AddSingleton<ILicenseService>(sp => new LicenseService(
            sp.GetRequiredService<IMachineIdProvider>(),
            new HttpClient { Timeout = TimeSpan.FromSeconds(10) },
            appDataPath,
            sp.GetRequiredService<ILogger<LicenseService>>(),
            endpoints));
        services.AddSingleton<IAccountService>(sp => new AccountService(
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            new DpapiSecretStore(appDataPath),
            endpoints,
            sp.GetRequiredService<ILogger<AccountService>>()));
        // The concrete AccessService is registered once. IAccessGate forwards to it, so both
        // resolve to the same instance instead of two separate ones.
        services.AddSingleton<AccessService>();
        services.AddSingleton<IAccessGate>(sp => sp.GetRequiredService<AccessService>());
        // Passes a new HttpClient with no explicit timeout, so it keeps the HttpClient default
        // rather than the 10 or 20 seconds used above. The manifest address comes from
        // TELVIZO_UPDATE_MANIFEST_URL and is null when the variable is unset.
        services.AddSingleton<IUpdateService>(sp => new UpdateService(new HttpClient(),
            sp.GetRequiredService<ILogger<UpdateService>>(), Environment.GetEnvironmentVariable("TELVIZO_UPDATE_MANIFEST_URL")));

        // ---- Hugging Face discovery/artifact access ----------------------
        // HF_ENDPOINT, when set, points the Hugging Face client at another hub.
        services.AddSingleton(_ => Environment.GetEnvironmentVariable("HF_ENDPOINT") is { Length: > 0 } hub
            ? new HttpClient { BaseAddress = new Uri(hub) } : new HttpClient());
        // This resolves the unkeyed HttpClient singleton registered just above. Any other service
        // that asks for a plain HttpClient gets that same client, including its Hugging Face base
        // address when HF_ENDPOINT is set.
        services.AddSingleton<IHuggingFaceClient>(sp => new HuggingFaceClient(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<ILogger<HuggingFaceClient>>(),
            appDataPath));

        // ---- Inference boundary ----------------------------------------
        // Every backend implements IInferenceEngine and registers here. The factory resolves
        // a model to a backend; the router and multi-model dispatch never name one directly.
        services.AddSingleton<IInferenceEngine, LlamaInferenceEngine>();  // GGUF CPU/GPU
        // Resolving IEnumerable<IInferenceEngine> yields all six engines in registration order. A
        // single IInferenceEngine resolves to the last one registered.
        services.AddSingleton<IInferenceEngine, OnnxGenAiInferenceEngine>();  // ONNX, DirectML-first GPU
        // ---- Sidecar engines ----
        services.AddSingleton<IInferenceEngine, VllmInferenceEngine>();
        services.AddSingleton<IInferenceEngine, ExLlamaV2InferenceEngine>();
        services.AddSingleton<IInferenceEngine, TensorRtLlmInferenceEngine>();
        services.AddSingleton<IInferenceEngine, IpiyaAiInferenceEngine>();
        // The factory and router are singletons, so they outlive every scope and take only
        // singleton or transient dependencies.
        services.AddSingleton<IInferenceEngineFactory, InferenceEngineFactory>();
        services.AddSingleton<IInferenceService, RoutingInferenceService>();

        // ---- Model lifecycle -------------------------------------------
        services.AddScoped<IModelManager, ModelManagerService>();

        // ---- Chat ------------------------------------------------------
        services.AddScoped<ChatService>();
        services.AddScoped<PersonaService>();
        services.AddScoped<ExportService>();
        services.AddScoped<StatisticsService>();
        services.AddScoped<ContextCalculator>();

        // ---- Code -------------------------------------------------------
        services.AddSingleton<ITool, ReadFileTool>();
        services.AddSingleton<ITool, WriteFileTool>();
        services.AddSingleton<ITool, EditFileTool>();
        services.AddSingleton<ITool, DeleteFileTool>();
        services.AddSingleton<ITool, ListDirectoryTool>();
        services.AddSingleton<ITool, ProjectStructureTool>();
        services.AddSingleton<ITool, RunCommandTool>();
        services.AddSingleton<ITool, SearchCodeTool>();
        // ToolExecutor is a singleton, while the code agent and code chat services that use tools
        // are created per scope.
        services.AddSingleton<IToolExecutor, ToolExecutor>();
        services.AddScoped<CodeAgentService>();
        services.AddScoped<CodeChatService>();

        // ---- Image / Video ---------------------------------------------
        services.AddSingleton(sp => new DiffusionInferenceService(
            sp.GetRequiredService<ILogger<DiffusionInferenceService>>(),
            sp.GetRequiredService<UserSettingsService>(),
            userSettings.ImagesPath,
            userSettings.VideosPath));
        // Both interfaces forward to the single DiffusionInferenceService instance, so image and
        // video generation share one service and its settings.
        services.AddSingleton<IImageGenerationService>(sp => sp.GetRequiredService<DiffusionInferenceService>());
        services.AddSingleton<IVideoGenerationService>(sp => sp.GetRequiredService<DiffusionInferenceService>());
        services.AddScoped<ImageChatService>();
        services.AddScoped<VideoChatService>();

        // ---- View models -------------------------------------------------
        services.AddTransient<ActivationViewModel>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<ChatViewModel>();
        services.AddTransient<CodeChatViewModel>();
        services.AddTransient<ImageChatViewModel>();
        services.AddTransient<VideoChatViewModel>();
        services.AddTransient<ModelSelectorViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<PersonaSelectorViewModel>();
        services.AddTransient<PersonaEditorViewModel>();
        services.AddTransient<HuggingFaceBrowserViewModel>();

        // UI
        services.AddTransient<MainWindow>();
    }
}
