using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Core.Skills;
using ZalvoTo.Shared.Extensions;
using ZalvoTo.Shared.Services;
using ZalvoTo.Web.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
var config = builder.Configuration;
var services = builder.Services;

services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
services.AddAuthorizationCore();

// Concept kernel: the natives are registered once, before any agent or tool runs.
ZalvoTo.Kernel.Registry.KernelRegistry.RegisterAll(ConceptKernel.Registry);

// Local mode: no Supabase URL set, so the user is always signed in and boards stay in the browser.
services.AddScoped<IAuthService, LocalAuthService>();
services.AddScoped<IBridgeService>(sp => new HostedOptInBridgeService(sp.GetRequiredService<IJSRuntime>(), config["Bridge:Url"]));
services.AddScoped<LocalFileService>();
services.AddScoped<BrowserLocalDatabaseService>();
services.AddDbContextFactory<LocalDbContext>(options => options.UseSqlite("Data Source=knowledge.db"));
services.AddScoped<LocalDatabaseService>();
services.AddScoped<IDatabaseService>(sp => sp.GetRequiredService<BrowserLocalDatabaseService>());
services.AddScoped<IWorkspaceService, WebWorkspaceService>();
services.AddScoped<IWindowService, WebWindowService>();

// Plug-ins and skills.
services.AddSingleton<IPluginEventHandler, PluginEventHandler>();
services.AddSingleton<PluginManager>();
services.RegisterPluginsFromAssembly(typeof(ZalvoTo.Plugins.Business.SaaSBlueprintPlugin).Assembly);
services.RegisterPluginsFromAssembly(typeof(ZalvoTo.Plugins.Directory.DirectoryNodePlugin).Assembly);
services.RegisterPluginsFromAssembly(typeof(ZalvoTo.Plugins.YouTube.YouTubeNodePlugin).Assembly);
services.AddSingleton<SkillRegistry>();
services.AddScoped<SkillRunner>();
services.AddCanvasTemplateManifestSystem();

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

await builder.Build().RunAsync();
