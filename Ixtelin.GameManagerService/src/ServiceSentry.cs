/*
 * Initialises the Sentry SDK at start-up. Because cloudEnv is fixed to "prod", only the first
 * branch runs, setting the production DSN, SDK debug output, and a trace sample rate of 1.0, so
 * every transaction is traced.
 */
using Sentry;
namespace Ixtelin.GameManagerService;
internal static class ServiceSentry
{
    public static void SetupSentryComponent()
    {
        SentrySdk.Init(options =>
        {
            var cloudEnv = "prod";
            if (cloudEnv.Length > 0)
            {
                if (cloudEnv.Equals("prod"))
                {
                    options.Dsn = "https://prod-public-key-placeholder@sentry.example/1";
                    options.Debug = true;
                    options.TracesSampleRate = 1.0;
                }
                else
                {
                    options.Dsn = "https://dev-public-key-placeholder@sentry.example/2";
                    options.Debug = true;
                    options.TracesSampleRate = 0.01;
                }
            }
        });
    }
    
    /// <summary>
    /// Divides by zero so that the DivideByZeroException is captured by Sentry and then rethrown.
    /// </summary>
    static void Test()
    {
        try
        {
            int a = 0;
            Console.WriteLine(1 / a);
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            throw;
        }
    }
}
