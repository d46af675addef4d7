/*
 * Starts the browser app. The top-level statements create the WebAssembly host, mount the root App
 * and the head outlet, register every service through WebAppServices.Add and then run. Add picks
 * one of two wirings from configuration. With no Supabase URL the app runs locally, with
 * browser-side storage and an always-signed-in user. Otherwise it runs in cloud mode through a
 * Supabase client. Around that core sit the storage, plug-in, agent, mission and code-explorer
 * services that pages inject. Registration only records factories and instances are built on first
 * request, so a factory may depend on a service registered further down.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Agents;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Core.Skills;
using ZalvoTo.Shared.Extensions;
using ZalvoTo.Shared.Services;
using ZalvoTo.Web.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
// "#app" and "head::after" are CSS selectors and must match elements of the host page.
builder.RootComponents.Add<ZalvoTo.Web.App>("#app");
builder.RootComponents.Add<Microsoft.AspNetCore.Components.Web.HeadOutlet>("head::after");
// Must run before Build, because the service collection is fixed once the host is built.
WebAppServices.Add(builder.Services, builder.Configuration, builder.HostEnvironment.BaseAddress);

await builder.Build().RunAsync();

/// <summary>Every service that a page or service injects, with the classes that serve them.</summary>
public static class WebAppServices
{
    public static void Add(IServiceCollection services, IConfiguration config, string baseAddress)
    {
        // Every HttpClient resolved from here sends relative requests to the app's own base
        // address.
        services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(baseAddress) });
        services.AddAuthorizationCore();

        // Concept kernel: the natives are registered once, before any agent or tool runs.
        ZalvoTo.Kernel.Registry.KernelRegistry.RegisterAll(ConceptKernel.Registry);

        // Storage services that ProjectStorageSelectionService picks from by mode.
        services.AddScoped<LocalFileService>();
        services.AddScoped<BrowserLocalDatabaseService>();
        services.AddDbContextFactory<LocalDbContext>(options => options.UseSqlite("Data Source=knowledge.db"));
        services.AddScoped<LocalDatabaseService>();
        // Each bridge service reads Bridge:Url on its own. BridgeStorageService gets an empty
        // string when the key is missing, while the others get null.
        services.AddScoped<IBridgeService>(sp => new HostedOptInBridgeService(sp.GetRequiredService<IJSRuntime>(), config["Bridge:Url"]));
        services.AddScoped(sp => new BridgeLocalDatabaseService(sp.GetRequiredService<IBridgeService>(), config["Bridge:Url"], config));
        // Needs BridgePageAuthentication, which is registered further down. This works because the
        // factory runs only when the service is first requested.
        services.AddScoped(sp => new BridgeStorageService(sp.GetRequiredService<HttpClient>(), config["Bridge:Url"] ?? string.Empty, sp.GetRequiredService<BridgePageAuthentication>()));
        services.AddScoped<IStorageSettingsService>(sp => new StorageSettingsService(
            sp.GetRequiredService<IJSRuntime>(), config, sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<BridgePageAuthentication>(), sp.GetService<IAuthService>(), config["Bridge:Url"]));
        services.AddScoped<IProjectStorageSelectionService, ProjectStorageSelectionService>();

        var supabaseUrl = config["Supabase:Url"];
        // Takes the first key that is present, not the first non-blank one, so an empty
        // Supabase:Key value stops the fallback.
        var supabaseKey = config["Supabase:Key"] ?? config["Supabase:AnonKey"] ?? config["Supabase:PublishableKey"];
        // A blank or missing URL selects local mode even when a key is set.
        if (string.IsNullOrWhiteSpace(supabaseUrl))
        {
            // Local mode: no Supabase URL set, so the user is always signed in and boards stay in the browser.
            services.AddScoped<IAuthService, LocalAuthService>();
            // Forwarding to the concrete registration makes the interface and the concrete class
            // resolve to the same instance within a scope. The same pattern is used for the cloud
            // database and storage services below.
            services.AddScoped<IDatabaseService>(sp => sp.GetRequiredService<BrowserLocalDatabaseService>());
            services.AddScoped<IStorageService>(sp => new NullStorageService(sp.GetRequiredService<IBridgeService>(), sp.GetRequiredService<BridgeStorageService>()));
            services.AddScoped<AuthenticationStateProvider, LocalAuthenticationStateProvider>();
        }
        else
        {
            // Cloud mode: accounts, cloud boards and assets through the Supabase client.
            services.AddScoped<BlazorSupabaseSessionHandler>();
            // The session probe refuses non-HTTPS backends, so the coordinated restore is left out for a
            // plain-HTTP one (the Supabase stand-in); the services then use the client's own session,
            // which the client takes back from the handler as soon as it is made, before any page asks.
            var coordinated = supabaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            services.AddScoped(sp =>
            {
                var client = new Supabase.Client(supabaseUrl, supabaseKey, new Supabase.SupabaseOptions
                {
                    SessionHandler = sp.GetRequiredService<BlazorSupabaseSessionHandler>()
                });
                // In the non-coordinated case, initialization starts at once without being
                // awaited, so the factory returns the client before initialization finishes.
                if (!coordinated) _ = client.InitializeAsync();
                return client;
            });
            // The timing, probe and coordinator exist only in coordinated mode. Requiring any of
            // them from the container in plain-HTTP mode fails.
            if (coordinated)
            {
                services.AddScoped<AuthRecoveryTiming>();
                services.AddScoped<IAuthSessionProbe>(sp => new AuthSessionProbe(sp.GetRequiredService<HttpClient>(), supabaseUrl, supabaseKey ?? string.Empty));
                services.AddScoped<SupabaseSessionCoordinator>();
            }
            services.AddScoped<IAuthService, SupabaseAuthService>();
            services.AddScoped<AuthenticationStateProvider, SupabaseAuthProvider>();
            services.AddScoped<CloudDatabaseService>();
            services.AddScoped<IDatabaseService>(sp => sp.GetRequiredService<CloudDatabaseService>());
            services.AddScoped<CloudStorageService>();
            services.AddScoped<IStorageService>(sp => sp.GetRequiredService<CloudStorageService>());
            // The remote fleet registry is registered only in cloud mode.
            services.AddScoped<IRemoteFleetRegistryService, SupabaseRemoteFleetRegistryService>();
        }
        services.AddSingleton<IAppEnvironment, WebAppEnvironment>();
        services.AddScoped<IWorkspaceService, WebWorkspaceService>();
        services.AddScoped<IWindowService, WebWindowService>();

        // Plug-ins and skills.
        services.AddSingleton<IPluginEventHandler, PluginEventHandler>();
        services.AddSingleton<PluginManager>();
        services.RegisterPluginsFromAssembly(typeof(ZalvoTo.Plugins.Business.SaaSBlueprintPlugin).Assembly);
        services.RegisterPluginsFromAssembly(typeof(ZalvoTo.Plugins.Directory.DirectoryNodePlugin).Assembly);
        // The host's own YouTube node plug-in; 005's copy is lazy-loaded with /youtube.
        services.AddSingleton<YouTubeNodePlugin>();
        // Both interfaces forward to the one YouTubeNodePlugin singleton, so the node plug-in and
        // the URL embed factory are the same instance.
        services.AddSingleton<INodePlugin>(sp => sp.GetRequiredService<YouTubeNodePlugin>());
        services.AddSingleton<IUrlEmbedNodeFactory>(sp => sp.GetRequiredService<YouTubeNodePlugin>());
        services.AddSingleton<SkillRegistry>();
        services.AddScoped<SkillRunner>();
        services.AddCanvasTemplateManifestSystem();

        // Agents: the execution mode's agent, and the agent plug-ins the runtime finds through IAgentPlugin.
        services.AddScoped<IAgent>(sp => AgentFactory.Create(config["Execution:Mode"] ?? "Concept", ConceptKernel.Registry));
        // Each IAgentPlugin registration adds to a set. A consumer of IEnumerable<IAgentPlugin>
        // gets all of them, while a single IAgentPlugin resolves to the last one registered.
        services.AddScoped<IAgentPlugin, ZalvoTo.Plugins.Concept.ConceptAgentPlugin>();
        services.AddScoped<IAgentPlugin, WebResearchAgentPlugin>();

        // App-wide services of the shared pages.
        services.AddScoped<AppLanguageService>();
        services.AddScoped<BrowserStorageService>();
        services.AddScoped<AppProductProfileService>();
        services.AddScoped<PricingService>();
        services.AddScoped<ModelCatalogService>();
        services.AddScoped<SessionStatePersistenceService>();
        services.AddScoped<LaunchLeadCaptureService>();
        services.AddScoped<PointSimulationService>();
        services.AddScoped<ExecutionViewStateService>();
        services.AddSingleton<AgentRuntimeSettingsStore>();
        services.AddScoped<RuntimeSettingsPersistenceService>();
        services.AddScoped<CalsaVexService>();
        services.AddScoped<GatewayAIClient>();
        services.AddScoped<PointQuoteService>();
        services.AddScoped<ProductionPaneSession>();

        // Agents, missions and the CompanyCore cockpit.
        services.AddScoped(sp => new BridgePageAuthentication(sp.GetRequiredService<HttpClient>(), config["Bridge:Url"]));
        services.AddScoped<ZalvoTo.Shared.Services.CompanyCore.CompanyCoreBridgeClient>();
        services.AddScoped<ZalvoTo.Shared.Services.CompanyCore.CompanyGraphOverlayService>();
        services.AddScoped<ZalvoTo.Shared.Services.CompanyCore.CompanyGraphProjectionService>();
        services.AddScoped<MissionStructuredTaskService>();
        services.AddScoped<RoleCatalogService>();
        services.AddScoped<RemoteFleetCanvasService>();
        services.AddScoped<IVectorStore, WebVectorStore>();
        services.AddScoped<LocalRagService>();
        // As with knowledge.db, the file name is relative and passed to SQLite as is.
        services.AddDbContextFactory<MissionOpsDbContext>(options => options.UseSqlite("Data Source=missionops.db"));
        services.AddScoped<MissionSkillCatalogService>();
        services.AddScoped<MissionControlService>();
        services.AddScoped<AgentService>();
        services.AddScoped<ExecutionAgentRuntimeFactory>();

        // The code explorer (/code, /agent), its notes and agent commands, and the plan canvas.
        services.AddScoped<CodeMasterStateService>();
        services.AddScoped<ZalvoTo.Shared.Services.CodeNotes.CodeNoteService>();
        services.AddScoped<ZalvoTo.Shared.Services.CodeNotes.CodeNotePlannerService>();
        services.AddScoped<ZalvoTo.Shared.Services.CodeNotes.CodeNoteSyncService>();
        services.AddScoped<ZalvoTo.Shared.Services.AgentCommands.AgentCommandService>();
        services.AddScoped<ZalvoTo.Shared.Services.AgentCommands.AgentCommandPlannerService>();
        services.AddScoped<PlanMasterStateService>();
        services.AddScoped<MindMapStateService>();
        services.AddScoped<ExecutionObservatory>();
        services.AddScoped<AgentFleetService>();
        services.AddScoped<ZalvoTo.Shared.Services.CompanyCore.CompanyNodeBindingService>();
        // Built by hand so that it receives the MindMapStateService and PlanMasterStateService of
        // the current scope.
        services.AddScoped<IAgentPlugin>(sp => new ZalvoTo.Plugins.PlanMaster.PlanMasterAgentPlugin(
            sp.GetRequiredService<MindMapStateService>(), sp.GetRequiredService<PlanMasterStateService>()));
        services.AddScoped<IAgentPlugin, ZalvoTo.Shared.Services.AgentCommands.AgentCommandCanvasAgentPlugin>();
        services.AddScoped<TextChunkService>();
        services.AddScoped<SyncService>();
    }
}
