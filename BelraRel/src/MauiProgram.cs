/*
 * Builds the MAUI host that runs the Blazor UI. It reads an optional appsettings.json, binds the
 * CloudIbHost and AppDataApi sections to options, and registers the IB bridge services, null email
 * and cookie-auth services, and HTTP-backed data services that use a named "AppData" client. After
 * the container is built, it seeds system watch lists from an empty row array and hooks
 * process-wide exception logging before returning the app.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Hosting;
using Blazored.LocalStorage;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Interfaces.Data;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Options;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Services.AppData;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.Services.Ib;
using LanbeVik.Shared.Services.Null;
using LanbeVik.Shared;
using System.Net.Http;
using BelraRel.Maui.Services;
using BelraRel;

namespace BelraRel
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            LogTool.LogMethodEntry();
            var builder = MauiApp.CreateBuilder();

            // Because the file is optional, a missing appsettings.json does not throw, and the
            // CloudIbHost and AppDataApi options then bind with default values.
            builder.Configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                });

            builder.Services.AddSingleton<LanbeVik.Shared.Interfaces.IFormFactor, BelraRel.Maui.Services.FormFactor>();
            builder.Services.AddSingleton<LanbeVik.Shared.Services.PlaywrightService>();

            builder.Services.Configure<CloudIbHostOptions>(builder.Configuration.GetSection("CloudIbHost"));
            builder.Services.AddSingleton<IIbRuntimeMode, LocalIbRuntimeMode>();
            builder.Services.AddSingleton<IIbBridgeInvoker, NullIbBridgeInvoker>();
            builder.Services.AddSingleton<IbBridgeConnectionService>();
            // Resolving through the concrete singleton makes the connector interface and
            // IbBridgeConnectionService the same instance rather than two separate objects.
            builder.Services.AddSingleton<IIbBridgeHostConnector>(sp => sp.GetRequiredService<IbBridgeConnectionService>());
            builder.Services.AddSingleton<IIbBridgeStatusService, MauiIbBridgeStatusService>();
            // Built by hand from the scope factory, runtime mode and bridge invoker registered
            // above, so replacing LocalIbRuntimeMode or NullIbBridgeInvoker changes what this
            // client receives.
            builder.Services.AddSingleton<IBClient>(sp => new IBClient(
                sp.GetRequiredService<IServiceScopeFactory>(),
                sp.GetRequiredService<IIbRuntimeMode>(),
                sp.GetRequiredService<IIbBridgeInvoker>()));
            builder.Services.AddSingleton<CSharpScriptService>();
            builder.Services.AddBlazoredLocalStorage();
            builder.Services.AddScoped<AppSettingsService>();
            builder.Services.AddScoped<LocalizerService>();

            // An empty configure delegate still makes IOptions<EmailOptions> resolvable, with
            // default values.
            builder.Services.Configure<EmailOptions>(_ => { });
            builder.Services.AddScoped<LanbeVik.Shared.Interfaces.IEmailService, LanbeVik.Shared.Services.Null.NullEmailService>();

            // Cookie-driven auth: inject IHttpContextAccessor and NullWebAuthCookieService stub.
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSingleton<LanbeVik.Shared.Interfaces.IWebAuthCookieService, LanbeVik.Shared.Services.Null.NullWebAuthCookieService>();

            builder.Services.AddScoped<IAccountService, HttpAccountService>();
            builder.Services.AddScoped<AuthSessionService>();

            builder.Services.AddMemoryCache();
            builder.Services.Configure<AppDataApiOptions>(builder.Configuration.GetSection("AppDataApi"));
            builder.Services.AddHttpClient("AppData", (sp, client) =>
            {
                var o = sp.GetRequiredService<IOptions<AppDataApiOptions>>().Value;
                if (!string.IsNullOrWhiteSpace(o.BaseUrl))
                {
                    var baseUrl = o.BaseUrl.TrimEnd('/');
                    client.BaseAddress = new Uri(baseUrl + "/");
                }
                if (!string.IsNullOrWhiteSpace(o.SharedSecret))
                {
                    // The header is sent on requests from this client only when a non-blank secret
                    // is configured.
                    client.DefaultRequestHeaders.Add("X-AppData-Secret", o.SharedSecret);
                }
            });
            builder.Services.AddScoped<IWatchListsDataService, HttpWatchListsDataService>();
            builder.Services.AddScoped<IContractDetailsDataService, HttpContractDetailsDataService>();
            builder.Services.AddScoped<IStoredBarsDataService, HttpStoredBarsDataService>();
            builder.Services.AddScoped<IUserDataPersistence, HttpUserDataPersistence>();
            builder.Services.AddScoped<UserDataService>();
            builder.Services.AddMauiBlazorWebView();

            var mauiApp = builder.Build();
            // Called after Build and before the app is returned, with an empty row array.
            MyModel.LoadSystemWatchListsFromDtoRows(Array.Empty<WatchListRowDto>());

            // Registered after Build, so failures during container construction are not logged
            // here; the handler only logs and cannot stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
            {
                LogTool.LogMethodEntry();

                if (eventArgs.ExceptionObject is Exception exception)
                {
                    LogTool.WriteEx(exception);
                }
            };
            TaskScheduler.UnobservedTaskException += (sender, eventArgs) =>
            {
                LogTool.LogMethodEntry();

                LogTool.WriteEx(eventArgs.Exception);
                // Marks the exception observed once it is logged, so the runtime's
                // unobserved-exception policy does not escalate it.
                eventArgs.SetObserved();
            };

            return mauiApp;
        }
    }
}
