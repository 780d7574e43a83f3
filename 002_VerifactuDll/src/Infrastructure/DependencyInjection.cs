using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using VerifactuDll.Application.Ports;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;
using VerifactuDll.Infrastructure.Services;

namespace VerifactuDll.Infrastructure;

/// <summary>
/// Registers every Verifactu service as scoped, so one DbContext is shared by all services resolved
/// in the same scope.
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection AddVerifactu(
        this IServiceCollection services,
        Action<DbContextOptionsBuilder> configureDb,
        Action<VerifactuOptions>? configure = null)
    {
        // Options are read once here; changes made to this instance after the call have no effect
        // on registration.
        var options = new VerifactuOptions();
        configure?.Invoke(options);

        // Options lifetime is scoped as well, so the scoped context can be built with per-scope
        // database options.
        services.AddDbContext<VerifactuDbContext>(
            configureDb,
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);

        // TryAdd* — el consumer puede registrar antes sus propias implementaciones (e.g.
        // una que resuelva el registro fiscal por tenant) y la DLL respetará la suya.
        services.TryAddScoped<IVerifactuCurrentUser, NullVerifactuCurrentUser>();

        // Builder, cadena, store.
        services.AddScoped<IFacturacionRecordBuilder, FacturacionRecordBuilder>();
        // Only the shared-interface registrations use TryAdd; these plain Add calls are appended,
        // and the last registration wins on single resolution, so a consumer's earlier replacement
        // is overridden.
        services.AddScoped<IVerifactuHashChain, VerifactuHashChain>();
        services.AddScoped<IFacturacionRecordStore, FacturacionRecordStore>();
        // Lectura del último hash por (issuerNif, storeId).
        services.AddScoped<IPreviousRecordRepository, PreviousRecordRepository>();

        // XML y cliente.
        services.AddScoped<IVerifactuXmlMapper, VerifactuXmlMapper>();
        services.AddScoped<IVerifactuXmlValidator, VerifactuSchemaValidator>();
        services.AddScoped<IVerifactuClient, VerifactuClient>();

        // Proceso de respuesta + orquestación + cola.
        services.AddScoped<IVerifactuResponseProcessor, VerifactuResponseProcessor>();
        services.AddScoped<IVerifactuSubmissionService, VerifactuSubmissionService>();

        // QR VERI*FACTU: builder canónico + generador PNG + orquestador por factura.
        // El Application expone los puertos; la implementación concreta (QRCoder)
        // vive aquí en Infrastructure para mantener Application sin dependencias
        // de paquetes binarios.
        services.AddScoped<IVerifactuQrPayloadBuilder, VerifactuQrPayloadBuilder>();
        services.AddScoped<IVerifactuQrImageGenerator, VerifactuQrImageGenerator>();
        services.AddScoped<IVerifactuInvoiceQrService, VerifactuInvoiceQrService>();
        services.AddScoped<IVerifactuSystemInfoSource, VerifactuSystemInfoSource>();

        services.AddScoped<IVerifactuOrchestrator, VerifactuOrchestrator>();
        // Registered by concrete type, so consumers depend on the class itself rather than an
        // interface.
        services.AddScoped<VerifactuEventWriter>();
        services.AddScoped<IVerifactuMonitorService, VerifactuMonitorService>();
        services.AddScoped<IVerifactuConnectionTestService, VerifactuConnectionTestService>();

        // The hosted worker is added only on request, so hosts that drive the queue themselves do
        // not run a second poller.
        if (options.RegisterBackgroundWorker)
            services.AddHostedService<VerifactuQueueWorker>();

        return services;
    }
}
