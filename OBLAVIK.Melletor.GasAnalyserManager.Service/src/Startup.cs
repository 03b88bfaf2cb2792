/*
 * Configures the ASP.NET Core host for the gas analyser manager service. It copies saved settings
 * into host configuration, registers data caches, repositories and two EF Core contexts that share
 * one SQL Server connection string, and sets up ASP.NET Identity with an OpenIddict password-grant
 * token server. The constructor runs first and writes Urls, https_port and ServiceDomain into
 * Configuration, and ConfigureServices reads the HTTPS port from there. ConfigureServices also
 * looks up a certificate by ServiceDomain for token signing and encryption, and Configure then
 * builds the request pipeline.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Model;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.Extensions.Logging;
using OpenIddict.Core;
using Microsoft.EntityFrameworkCore;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service
{
  public class Startup
  {
    public Startup(IConfiguration configuration)
    {
        // The saved settings overwrite any values already in the injected configuration for these
        // three keys, so the host uses the stored URLs and port.
        SaveableConfiguration config = new SaveableConfiguration();
        string Urls = config.Settings["Urls"] as string;
        string https_port = config.Settings["https_port"] as string;

        Configuration = configuration;
        Configuration["Urls"] = Urls;
        Configuration["https_port"] = https_port;
        Configuration["ServiceDomain"] = config.Settings["ServiceDomain"] as string;
    }

    public IConfiguration Configuration { get; }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
      // These are process-wide Json.NET defaults: any JsonConvert call without its own settings
      // writes enums as names, embeds type names and keeps object references.
      JsonConvert.DefaultSettings = () => new JsonSerializerSettings
      {
        Converters = { new StringEnumConverter() },
        Formatting = Formatting.None,
        TypeNameHandling = TypeNameHandling.All,
        PreserveReferencesHandling = PreserveReferencesHandling.Objects
      };
      services.AddHttpsRedirection(options =>
      {
        options.RedirectStatusCode = StatusCodes.Status307TemporaryRedirect;
        // int.Parse throws if https_port was absent (null) or not numeric, so startup fails at
        // this point.
        options.HttpsPort = int.Parse(Configuration["https_port"]);
      });
      services.AddControllers().AddNewtonsoftJson(options =>
      {
        options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
      }).SetCompatibilityVersion(CompatibilityVersion.Version_3_0);

      services.AddDataProtection();
      // This is a second SaveableConfiguration, separate from the one the constructor read. The
      // same instance is registered as a singleton below.
      SaveableConfiguration cfg = new SaveableConfiguration();
      X509Certificate2 cert;
      // The store is named "GAMSoft". On Windows it is opened under LocalMachine and on other
      // systems under CurrentUser.
      using (var store = new X509Store("GAMSoft", OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
      {
        store.Open(OpenFlags.ReadOnly);
        // Passing false for validOnly also returns expired or untrusted certificates. Only the
        // first match is used.
        System.Security.Cryptography.X509Certificates.X509Certificate2Collection result = store.Certificates.Find(X509FindType.FindBySubjectName, cfg.Settings["ServiceDomain"], false);
        // When no certificate matches, cert stays null and no signing or encryption certificate is
        // added to the OpenIddict server.
        cert = result.Count > 0 ? result[0] : null;
      }

      services.AddSingleton<ISaveableConfiguration>(c => cfg);
      services.AddScoped<IActivityLogger, ActivityLogger>();
      services.AddSingleton<IFTPManager, FTPManager>();
      services.AddSingleton<IUserManager, UserManager>();
      services.AddSingleton<ISamplePointConfiguration, SamplePointConfiguration>();
      services.AddSingleton<IChannels, ChannelDataCache>();
      services.AddSingleton<IStringValueTypeCache, StringValueTypeDataCache>();
      services.AddSingleton<ITagTypes, TagTypesDataCache>();
      services.AddSingleton<IGasComponents, GasComponentDataCache>();
      services.AddSingleton<IUoMComponents, UoMComponentDataCache>();
      services.AddScoped<ISamplePointAccess, SamplePointAccess>();

      // Both contexts read the "GAMDBContext" setting, so they share one database.
      services.AddDbContext<OBLAVIKGasAnalyserManagerContext>(options => { options.UseSqlServer(cfg.Settings["GAMDBContext"] as string); options.UseOpenIddict(); }); //OpenIddict
      services.AddDbContext<ApplicationDbContext>(options => { options.UseSqlServer(cfg.Settings["GAMDBContext"] as string); options.UseOpenIddict(); }); //OpenIddict

      services.Configure<IdentityOptions>(options =>
      {
        // Identity's claim types are mapped to OpenIddict's claim names, so user principals carry
        // claims under the names that OpenIddict tokens use.
        options.ClaimsIdentity.UserNameClaimType = OpenIddictConstants.Claims.Name;
        options.ClaimsIdentity.UserIdClaimType = OpenIddictConstants.Claims.Subject;
        options.ClaimsIdentity.RoleClaimType = OpenIddictConstants.Claims.Role;
      });
      services.AddScoped<ISoftwareRegistration, SoftwareRegistration>();
      services.AddScoped<IUserRepository, UserRepository>();

      services.AddIdentity<ApplicationUser, IdentityRole>()
            .AddEntityFrameworkStores<ApplicationDbContext>()
            .AddDefaultTokenProviders();

      services.AddOpenIddict()
        // Register the OpenIddict core components.
        .AddCore(options =>
        {
          // Configure OpenIddict to use the Entity Framework Core stores and models.
          options.UseEntityFrameworkCore().UseDbContext<ApplicationDbContext>();
        })

        // Register the OpenIddict server components.
        .AddServer(options =>
        {
          // Enable the token endpoint.
          options.SetTokenEndpointUris("/connect/token");

          // Enable the password flow.
          options.AllowPasswordFlow();

          // Set the access token lifetime.
          options.SetAccessTokenLifetime(TimeSpan.FromDays(1)); //No refresh tokens: once a day is up the client asks the user to sign in again
          options.DisableScopeValidation();   //No validation of scope - not a secure product

          // Token requests are accepted without a client identifier.
          options.AcceptAnonymousClients();

          if (cert != null)
          {
            // One certificate serves as both the signing key and the encryption key for tokens.
            options.AddSigningCertificate(cert).AddEncryptionCertificate(cert);
          }              

          // Register the ASP.NET Core host and configure the ASP.NET Core options.
          options.UseAspNetCore()
            .EnableTokenEndpointPassthrough();
        })
        .AddValidation(options =>
        {
          // Import the configuration from the local OpenIddict server instance.
          options.UseLocalServer();

          // Register the ASP.NET Core host.
          options.UseAspNetCore();
        });
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger, ISaveableConfiguration cfg)
    {
      if (env.IsDevelopment())
      {
        app.UseDeveloperExceptionPage();
      }
      else
      {
        app.UseHsts();
      }
      // Authentication runs before routing, while authorization sits between routing and endpoints
      // so it can read the selected endpoint's metadata.
      app.UseHttpsRedirection();
      app.UseAuthentication();

      app.UseRouting();

      app.UseAuthorization();

      app.UseEndpoints(endpoints =>
      {
        // This maps the conventional {controller=Home}/{action=Index}/{id?} route.
        endpoints.MapDefaultControllerRoute();
      });

      // A missing connection string is only logged, so startup continues after the error.
      if (!cfg.Settings.ContainsKey("GAMDBContext"))
      {
        logger.LogError("ServerSettings.json does not contain GAMDBContext reference");
      }
    }
  }
}
