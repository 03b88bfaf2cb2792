/*
 * Starts the gas analyser manager web host, as a service unless a debugger is attached or
 * --console is passed. Main looks up a TLS certificate whose subject matches the ServiceDomain
 * setting, then passes it to CreateHostBuilder, which makes it Kestrel's default HTTPS
 * certificate. The host is built even without a certificate so its logger can report the failure;
 * in that case the host never runs and Main just logs and returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service
{
  public class Program
  {
    public static async Task Main(string[] args)
    {
      // Makes relative paths resolve against the executable's folder rather than wherever the
      // process was launched from.
      Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
      bool isService = !(Debugger.IsAttached || args.Contains("--console"));
      IWebHostBuilder webHostBuilder = WebHost.CreateDefaultBuilder(args.Where(arg => arg != "--console").ToArray());

      if (isService)
      {
          // See: https://github.com/dotnet/corefx/issues/1855-- current directory is incorrect when run as service in D4.7.
          // This ensures that the current directory for the service is correct.
          var processModule = Process.GetCurrentProcess().MainModule;
          var pathToContentRoot = Path.GetDirectoryName(processModule.FileName);
          webHostBuilder.UseContentRoot(pathToContentRoot);
      }

      var settings = new SaveableConfiguration();
      X509Certificate2 cert = null;
      Exception certException = null;
      try
      {
        // The "GAMSoft" store is read from LocalMachine on Windows and from CurrentUser on other
        // platforms.
        using (var store = new X509Store("GAMSoft", OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
        {
          store.Open(OpenFlags.ReadOnly);
          // Passing false for validOnly lets expired or untrusted certificates match too.
          System.Security.Cryptography.X509Certificates.X509Certificate2Collection result = store.Certificates.Find(X509FindType.FindBySubjectName, settings.Settings["ServiceDomain"], false);
          // When several certificates match, the first is used; none leaves cert null.
          cert = result.Count > 0 ? result[0] : null;
        }
      }
      catch (Exception e)
      {
        // Kept rather than thrown because no logger exists until the host is built.
        certException = e;
      }

      var host = CreateHostBuilder(args, cert).Build();

      var logger = host.Services.GetRequiredService<ILogger<Program>>();
      if (cert == null)
      {
        // Without a certificate the host is built but never run, so Main falls through to the
        // stopped message.
        logger.LogError(LoggingEvents.ConfigurationError, "Service could not be started due to lack of TLS Certificate: " + (certException == null ? "Not found " : certException.Message));
      }
      else
      {
        logger.LogInformation(LoggingEvents.ServiceStarted, "OBLAVIK Gas Analyser Manager Service is starting.");
     
        // Completes only when the host shuts down, e.g. on service stop or Ctrl+C.
        await host.RunAsync();
      }
      logger.LogInformation(LoggingEvents.ServiceStopped, "OBLAVIK Gas Analyser Manager has stopped.");
    }

    /// <summary>
    /// Every HTTPS endpoint gets cert as its server certificate; a null cert leaves Kestrel's own
    /// default in place.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args, X509Certificate2 cert) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
            {
              webBuilder.ConfigureKestrel(serverOptions =>
                {
                  serverOptions.ConfigureHttpsDefaults(listenOptions =>
                  {
                    if (cert != null)
                    {
                      listenOptions.ServerCertificate = cert;
                    }
                  });
                })
                .UseStartup<Startup>();
            })
            .UseWindowsService();
  }
}
