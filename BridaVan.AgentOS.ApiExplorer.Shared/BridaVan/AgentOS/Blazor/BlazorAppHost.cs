/*
 * Builds the Blazor server web application for a given root component. It initialises the runtime,
 * registers interactive server components, the scoped session and toast services, and a singleton
 * file message log. It then routes Logging output into that log and configures the request
 * pipeline. The caller still has to run the returned app.
 */
using System;
using System.IO;
using BridaVan.AgentOS.Api;
using BridaVan.AgentOS.Diagnostics;

namespace BridaVan.AgentOS.Blazor;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

public static class BlazorAppHost
{
    public static WebApplication Build<TApp>(string[] args) where TApp : Microsoft.AspNetCore.Components.IComponent
    {
        Runtime.Initialize();
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddScoped<SessionState>();
        builder.Services.AddScoped<ToastService>();
        // Persist Messages-pane entries to a fresh timestamped log file under
        // the app's Logs folder for this session.
        string logsDirectory = Path.Combine(AppContext.BaseDirectory, "Logs");
        FileMessageLog messageLog = new(logsDirectory);
        builder.Services.AddSingleton(messageLog);
        WebApplication app = builder.Build();
        // The handler is installed only after Build succeeds, and it is paired with the stopping
        // callback below.
        Logging.SetMessageLogHandler(messageLog);
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            // Unsetting comes before Dispose so Logging is detached from the handler before its
            // writer is closed.
            Logging.UnsetMessageLogHandler();
            messageLog.Dispose();
        });

        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
        }

        app.MapStaticAssets();
        app.UseAntiforgery();
        app.MapRazorComponents<TApp>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(Routes).Assembly);
        return app;
    }
}
