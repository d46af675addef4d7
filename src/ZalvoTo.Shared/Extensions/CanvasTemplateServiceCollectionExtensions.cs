/*
 * Registers the canvas template services with dependency injection and returns the same
 * collection, so the call can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Extensions;

public static class CanvasTemplateServiceCollectionExtensions
{
    public static IServiceCollection AddCanvasTemplateManifestSystem(this IServiceCollection services)
    {
        services.AddSingleton<CanvasTemplateVariableResolver>();
        services.AddSingleton<CanvasTemplateValidator>();
        services.AddSingleton<CanvasTemplateCatalogService>();
        // The localization, instantiation and card services are scoped, so each scope gets its own
        // instance; the others are one shared instance for the container.
        services.AddScoped<CanvasTemplateLocalizationService>();
        services.AddScoped<CanvasTemplateInstantiationService>();
        services.AddScoped<CanvasTemplateCardService>();
        services.AddSingleton<CanvasTemplateStudioCompilerService>();
        return services;
    }
}
