/*
 * Builds and runs the generic host on the background task started in Main. It drops --console from
 * the arguments, returns early if the configured port already has a listener, sets the working
 * directory, then blocks in Run until shutdown. The host uses Unity as its service provider,
 * registers the keep-alive hosted service, and serves ServiceConfig through Kestrel on one
 * address.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Net;
using Unity.Microsoft.DependencyInjection;
using log4net;

namespace Ixtelin.GameManagerService;

internal static class ServiceHostStarter
{
    /// <summary>
    /// Contains no await, so it runs synchronously inside the Task.Run in Main; the catch only
    /// writes to the console.
    /// </summary>
    public static async void StartService(string[] args)
    {
        // remove --console from the arg list since .net core is looking for it at WorkerServices.CreateDefaultBuilder()
        string[] newArgs = args.Where(arg => arg != "--console").ToArray();
        try
        {
            // Any active TCP listener on the stored port, whether this service or not, ends
            // start-up without a host.
            if (ServiceUtil.IsServiceAlreadyRunning()) return;
            ServiceUtil.EliminateProxySideEffect();
            ServiceUtil.SetCurrentWorkingDir();
            CreateHostBuilder(newArgs).Build().Run();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Unhandled exception in StartService: {ex}");
        }
    }

    static IHostBuilder CreateHostBuilder(string[] args)
    {
        // A missing or unparsable stored port gives 0, which makes Kestrel pick a free port;
        // ApplicationStarted then writes the actual port back.
        int availablePort = ServiceUtil.GetServicePort();
        string ipAddress = ServiceUtil.GetServiceIP();
        var builder = Host.CreateDefaultBuilder(args);

        if (WindowsServiceHelpers.IsWindowsService())
        {
            //add service support
            //With WindowsServiceLifetime, background services are light-up when the host .Run();
            builder.UseWindowsService(config =>
            {
                config.ServiceName = ServiceConstant.gms3SvcName;
            });
        }

        builder.ConfigureHostOptions(config =>
        {
            // Stopping waits at most 5 s for hosted services to finish.
            config.ShutdownTimeout = TimeSpan.FromSeconds(5);
        })
        .ConfigureHostConfiguration(config =>
        {
            config.SetBasePath(ServiceUtil.GetRunningPath());
        })
        .ConfigureServices(config =>
        {
            config.AddHostedService<ServiceHostAsWindowsService>();
        }).UseUnityServiceProvider()
        .ConfigureWebHost(webBuilder =>
        {
            webBuilder.UseStartup<ServiceConfig>().UseKestrel(
              (hostingContext, options) =>
              {
                  options.Listen(IPAddress.Parse(ipAddress), availablePort);
              });
        });

        return builder;
    }
}
