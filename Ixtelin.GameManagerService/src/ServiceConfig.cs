/*
 * Acts as the ASP.NET Core startup class for the host. ConfigureServices reads allowed origins
 * from appsettings.json in the Resources folder, then registers SignalR with Newtonsoft JSON and a
 * credentialed CORS policy. Configure wires CORS, routing and the hub endpoint, and hooks the host
 * lifetime events. Once the host is started, it sets Windows service recovery through sc, writes
 * the bound port and version via ServiceUtil, and configures the Unity container. A container
 * failure records an exit exception and stops the host through the lifetime stored in Configure.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Routing;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Http.Connections;
using Ixtelin.GameManagerServiceLib;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Log4NetLogging = log4net;
using log4net;
using System.Runtime.Serialization.Json;

namespace Ixtelin.GameManagerService;

public class ServiceConfig
{
    public IConfiguration Configuration { get; }
    /// <summary>
    /// Assigned at the end of Configure, which runs before ApplicationStarted; SetupContainer uses
    /// it to stop the host after a failure.
    /// </summary>
    IHostApplicationLifetime appLifetime;
    private ILog logger { get; }

    public ServiceConfig(IConfiguration configuration)
    {
        logger = LogManager.GetLogger(ServiceConstant.gms3LoggerName, ServiceConstant.gms3LoggerName);
        Configuration = configuration;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // The array is built once and captured by the CORS policy below, so later edits to the
        // file do not change the allowed origins.
        string[] allowedOrigins = getAllowedOrigins();
        string joinString = string.Join(Environment.NewLine, allowedOrigins);
        logger?.Debug("allowed Origins as follow : " + joinString);
        services.AddSignalR().AddNewtonsoftJsonProtocol(options =>
        {
            // Enums travel in hub payloads as their names rather than their numbers.
            options.PayloadSerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
            // DefaultContractResolver keeps member names as declared, with no camel-casing.
            options.PayloadSerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();
        });

        services.AddCors(options =>
        {
            // AllowCredentials cannot be combined with any-origin, so only the listed origins
            // pass; an empty AllowedOrigins section admits no cross-origin browser calls.
            options.AddPolicy(ServiceConstant.gms3CorsPolicyName,
                 builder => builder.WithOrigins(allowedOrigins)
                 .AllowAnyMethod()
                 .AllowAnyHeader()
                 .AllowCredentials());
        });
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime appLifetime, ILoggerFactory loggerFactory)
    {
        app.UseCors(ServiceConstant.gms3CorsPolicyName);
        app.UseRouting();
        app.UseEndpoints(configure =>
        {
            // Server-Sent Events is left out, so clients can connect only by WebSockets or long
            // polling.
            var desiredTransports = HttpTransportType.WebSockets | HttpTransportType.LongPolling;
            configure.MapHub<GameManagerServiceHub>(ServiceConstant.SignalHubName, options =>
            {
                options.Transports = desiredTransports;
            });
        });

        // ApplicationStarted fires after the server is listening, so the bound addresses are
        // available to WriteServiceUrlToRegistry.
        appLifetime.ApplicationStarted.Register(() => ApplicationStarted(app));
        appLifetime.ApplicationStopping.Register(() => ApplicationStopping(app));
        appLifetime.ApplicationStopped.Register(() => ApplicationStopped(app));
        this.appLifetime = appLifetime;
    }

    private void ApplicationStarted(IApplicationBuilder app)
    {
        logger?.Debug("Host is started...");
        //Set recovery option after installtion
        SetRecoveryOptions(ServiceConstant.gms3SvcName);
        WriteServiceUrlToRegistry(app);

        // Runs after the port is published; a failure inside stops the host.
        SetupContainer(app);
    }
    
    private void ApplicationStopping(IApplicationBuilder app)
    {
        logger?.Debug("Host is stopping...");
        //do nothing
    }
    
    private void ApplicationStopped(IApplicationBuilder app)
    {
        logger?.Debug("Host is stopped...");
        //do nothing
    }
    
    private void WriteServiceUrlToRegistry(IApplicationBuilder app)
    {
        try
        {
            var iServerAddressesFeature = app.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
            if (iServerAddressesFeature is not null &&
                iServerAddressesFeature.Addresses is not null &&
                iServerAddressesFeature.Addresses.Count > 0)
            {
                var firstAddress = iServerAddressesFeature.Addresses.FirstOrDefault();
                var firstUri = new Uri(firstAddress);
                var port = firstUri.Port;

                ServiceUtil.WriteServerAddressToRegistry(port.ToString());
                ServiceUtil.SetGmsVersion();
                logger?.Debug("SUCCEED...WriteServiceUrlToRegistry..." + port.ToString());
            }
        }
        catch (System.Exception e)
        {
            // A failure is only logged, and the host keeps running.
            logger?.Debug("FAILED...WriteServiceUrlToRegistry");
        }
    }

    private void SetupContainer(IApplicationBuilder app)
    {
        try
        {
            // The file is read from the Resources folder beside the executable's folder; if it is
            // absent, the throw lands in the catch below, which stops the host.
            var configPath = Path.Combine(ServiceUtil.GetExecutingAssemblyResources(), "appsettings.json");
            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("Configuration file not found: " + configPath);
            }

            // Resolves the Unity container that UseUnityServiceProvider installed as the host's
            // service provider.
            var container = app.ApplicationServices.GetService<Unity.IUnityContainer>();
            var configuration = new ConfigurationBuilder().AddJsonFile(configPath, optional: true, reloadOnChange: true).Build();
            // A missing key yields a section with a null Value, so parsing is skipped and the
            // factory keeps its existing setting.
            var minimumNetWmiOS = configuration.GetSection("MinimalNetWmiOS");
            if (minimumNetWmiOS is not null)
            {
                var value = minimumNetWmiOS.Value;
                if (!string.IsNullOrEmpty(value))
                {
                    int minimumNetWmiOSValue = 0;
                    // Text such as "10" sets the value to 10; non-numeric text is ignored.
                    if (int.TryParse(value, out minimumNetWmiOSValue))
                    {
                        UnityConfigurationFactory.MinimalNetWmiOSSection = int.Parse(value);
                    }
                }
            }

            logger?.Debug("STARTED...SetupContainer,the MinimalNetWmiOS is " + minimumNetWmiOS.Value);
            UnityConfigurationFactory.SetupContainer(container);
            logger?.Debug("SUCCEED...SetupContainer...");
        }
        catch
        {
            logger?.Debug("FAILED...SetupContainer...");
            // Records an exit exception for ServiceExceptionHandler, then asks the host to stop.
            if (appLifetime is not null)
            {
                ServiceExceptionHandler.ProcessExitException = new Exception("Scanning failed");
                appLifetime.StopApplication();
            }
        }
    }

    /// <summary>
    /// Each child of AllowedOrigins becomes one entry; for example, an array of two URLs gives two
    /// strings. Because the file is optional, a missing file or section gives an empty array.
    /// </summary>
    string[] getAllowedOrigins()
    {
        var configPath = Path.Combine(ServiceUtil.GetExecutingAssemblyResources(), "appsettings.json");
        var allowedOriginConfig = new ConfigurationBuilder().AddJsonFile(configPath, optional: true, reloadOnChange: true).Build().GetSection("AllowedOrigins");
        return allowedOriginConfig.GetChildren().Select(c => { return c.Value; }).ToArray();
    }

    /// <summary>
    /// Runs "sc failure" for the named service so Windows restarts it after 10 s and again after 30
    /// s, with no third action. The failure count resets after 86400 s, one day.
    /// </summary>
    public void SetRecoveryOptions(string serviceName)
    {
        try
        {
            // The path is relative to the current directory, which SetCurrentWorkingDir sets to
            // the executable folder. Only the presence of RecoverCount matters, not its value.
            if (new ConfigurationBuilder().AddJsonFile("appsettings.json", optional: true, reloadOnChange: true).Build().GetSection("RecoverCount").Value is not null)
            {
                logger?.Debug("STARTED...SetRecoveryOptions...");
                using (var process = new Process())
                {
                    var proStart = process.StartInfo;
                    proStart.FileName = "sc";
                    proStart.WindowStyle = ProcessWindowStyle.Hidden;
                    proStart.ArgumentList.Add("failure");
                    proStart.ArgumentList.Add(serviceName ?? string.Empty);
                    proStart.ArgumentList.Add("reset=");
                    proStart.ArgumentList.Add("86400");
                    proStart.ArgumentList.Add("actions=");
                    proStart.ArgumentList.Add("restart/10000/restart/30000//");
                    process.Start();
                    // Waits for sc to finish so the success log follows the command; its exit code
                    // is not checked.
                    process.WaitForExit();
                }

                logger?.Debug("SUCCEED...SetRecoveryOptions...");
            }
            else
            {
                logger?.Debug("SUCCEED...SetRecoveryOptions...Don't Recovery from settings");
            }
        }
        catch (System.Exception e)
        {
            logger?.Debug("FAILED...SetRecoveryOptions...");
        }
    }
}
