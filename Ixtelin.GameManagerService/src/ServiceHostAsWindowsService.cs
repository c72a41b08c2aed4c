/*
 * A hosted service that keeps the generic host alive and logs its lifecycle. ExecuteAsync starts a
 * task that logs the version and then waits until the stopping token fires. StopAsync marks the
 * stop as graceful for ServiceExceptionHandler before the base class cancels that wait.
 */
using System.Reflection;
using Microsoft.Extensions.Hosting;
using log4net;

namespace Ixtelin.GameManagerService;

internal class ServiceHostAsWindowsService : BackgroundService
{
    private readonly IServiceProvider serviceProvider;
    private ILog logger;
    private IHost host;

    public ServiceHostAsWindowsService(IHost host, IServiceProvider serviceProvider)
    {
        this.host = host;
        this.serviceProvider = serviceProvider;
        this.logger = LogManager.GetLogger(ServiceConstant.gms3LoggerName, ServiceConstant.gms3LoggerName);
    }

    public override Task StartAsync(CancellationToken token)
    {
        logger?.Info("Service is starting...StartAsync");
        return base.StartAsync(token);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger?.Info("Service is started...ExecuteAsync...");
        return Task.Run(() => RunningTask(stoppingToken));
    }

    public override Task StopAsync(CancellationToken token)
    {
        logger?.Info("Service is stopped...StopAsync...");
        ServiceExceptionHandler.IsServiceStoppedGracefully = true;
        return base.StopAsync(token);
    }

    Task RunningTask(CancellationToken token)
    {
        logger?.Info("Service is running...");
        logger?.Info("Service version  == " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
        // A delay of -1 never completes on its own; it ends only when the stopping token is
        // canceled.
        return Task.Delay(-1, token);
    }
}
