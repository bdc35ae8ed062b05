/*
 * Integration tests for ConfigurationGeneratorService against a real database that is dropped and
 * recreated for each test. The first seeds settings, two backends, three frontends covering each
 * authorization policy and two certificates, runs GenerateAndApply, and reads the result back
 * through a configuration root over appsettings.Generated.json, checking routes, clusters,
 * logging, authorization options and Kestrel SNI certificate files. The second leaves out the
 * settings row and checks that generation throws while the existing file, the loaded values and
 * the certs folder stay as they were. Both tests use the same file path and database name.
 */
using JALTENIA.WebServiceGateway.Configuration;
using JALTENIA.WebServiceGateway.Configuration.Models;
using JALTENIA.WebServiceGateway.Database;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Xunit;

namespace JALTENIA.WebServiceGateway.Tests;

/// <summary>
/// Runs against the local PostgreSQL server that .ci/run starts, in a database of its own.
/// </summary>
public class ConfigurationGeneratorServiceTests
{
    private const string ConnectionString = "Host=localhost;Database=wsg_tests;Username=postgres;Password=postgres";
    /// <summary>
    /// Resolved against the current directory; xUnit creates a new class instance for each test.
    /// </summary>
    private readonly string _generatedPath = Path.GetFullPath("appsettings.Generated.json");

    /// <summary>
    /// EnsureDeleted drops the whole database, so each test starts from an empty schema.
    /// </summary>
    private static WsgDbContext NewDatabase()
    {
        WsgDbContext context = new(new DbContextOptionsBuilder<WsgDbContext>().UseNpgsql(ConnectionString).Options);
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();
        return context;
    }

    /// <summary>
    /// The same root is handed to the service and read afterwards, so the assertions pass only if
    /// the service writes the file and reloads this root; optional lets it build while the file is
    /// absent.
    /// </summary>
    private IConfigurationRoot GeneratedConfiguration()
    {
        return new ConfigurationBuilder().AddJsonFile(_generatedPath, optional: true).Build();
    }

    [Fact]
    public async Task GenerateAndApplyWritesTheGatewayConfigurationAndReloadsIt()
    {
        using WsgDbContext context = NewDatabase();
        // Values are all distinct so each can be matched in ReverseProxyLogging and
        // ReverseProxyAuthorization.
        context.GlobalSettings.Add(new WsgGlobalSettings
        {
            LoggingLevel = LogLevel.Warning,
            LoggingFields = HttpLoggingFields.RequestPath | HttpLoggingFields.ResponseStatusCode,
            RequestBodyLogLimit = 1024,
            ResponseBodyLogLimit = 2048,
            AuthorizationBackendUrl = "http://uac.internal",
            PublicAuthorizationBackendUrl = "https://uac.example.com"
        });
        WsgBackend api = new() { Name = "api", Address = "http://127.0.0.1:5001" };
        WsgBackend web = new() { Name = "web", Address = "http://127.0.0.1:5002" };
        context.Backends.AddRange(api, web);
        // Saved first so the generated Ids exist before the frontends reference them through
        // BackendId.
        await context.SaveChangesAsync();
        // IncludeXForwardedHost stays false, which the asserts expect as Host=Off beside For=Set,
        // and RemoveXPoweredBy adds a second transform.
        WsgFrontend open = new()
        {
            Host = "www.example.com", Path = "/{**catch-all}", BackendId = web.Id, Policy = WsgAuthorizationPolicy.Anonymous,
            LoggingLevel = LogLevel.Debug,
            HeaderFlags = new() { IncludeXForwardedFor = true, IncludeXForwardedProto = true, RemoveXPoweredBy = true }
        };
        // No HeaderFlags here: the test expects For=Off and no second transform, and its three
        // sign-in values under RouteOptions.
        WsgFrontend login = new()
        {
            Host = "api.example.com", Path = "/login/{**rest}", BackendId = api.Id, Policy = WsgAuthorizationPolicy.JalteniaLogin,
            ExternalProviderId = "provider", OidcReturnUrl = "https://api.example.com/signin", ServiceKey = "key"
        };
        // Only the fields are overridden, so no route LogLevel is expected.
        WsgFrontend cookie = new()
        {
            Host = "api.example.com", Path = "/app/{**rest}", BackendId = api.Id, Policy = WsgAuthorizationPolicy.JalteniaCookie,
            CookieName = "session", LoggingFields = HttpLoggingFields.All
        };
        context.Frontends.AddRange(open, login, cookie);
        // One certificate with a password and one without, to check that null is written as an
        // empty string.
        WsgCertificate www = new() { Hostname = "www.example.com", Password = "secret", Data = [1, 2, 3] };
        WsgCertificate apiCertificate = new() { Hostname = "api.example.com", Password = null, Data = [4, 5] };
        context.Certificates.AddRange(www, apiCertificate);
        await context.SaveChangesAsync();
        // Deleting the file makes the root start empty, so every asserted value must come from
        // this run.
        File.Delete(_generatedPath);
        IConfigurationRoot configuration = GeneratedConfiguration();

        await new ConfigurationGeneratorService(context, configuration).GenerateAndApply();

        // Route keys are frontend Ids and ClusterId is the backend Id as text; Hosts is an array,
        // hence the :0.
        IConfigurationSection routes = configuration.GetSection("ReverseProxy:Routes");
        Assert.Equal(web.Id.ToString(), routes[$"{open.Id}:ClusterId"]);
        Assert.Equal("Anonymous", routes[$"{open.Id}:AuthorizationPolicy"]);
        Assert.Equal("/{**catch-all}", routes[$"{open.Id}:Match:Path"]);
        Assert.Equal("www.example.com", routes[$"{open.Id}:Match:Hosts:0"]);
        // The forwarded-headers transform sits at index 0 and the X-Powered-By removal follows at
        // 1.
        Assert.Equal("Set", routes[$"{open.Id}:Transforms:0:For"]);
        Assert.Equal("Off", routes[$"{open.Id}:Transforms:0:Host"]);
        Assert.Equal("X-Powered-By", routes[$"{open.Id}:Transforms:1:ResponseHeaderRemove"]);
        Assert.Equal("JalteniaLogin", routes[$"{login.Id}:AuthorizationPolicy"]);
        Assert.Equal("Off", routes[$"{login.Id}:Transforms:0:For"]);
        Assert.False(routes.GetSection($"{login.Id}:Transforms:1").Exists());
        Assert.Equal("JalteniaCookie", routes[$"{cookie.Id}:AuthorizationPolicy"]);

        // Clusters are keyed by backend Id and destinations by backend Name; ActivityTimeout is
        // expected as 00:10:00, a value no model property supplies.
        IConfigurationSection cluster = configuration.GetSection($"ReverseProxy:Clusters:{api.Id}");
        Assert.Equal("http://127.0.0.1:5001", cluster["Destinations:api:Address"]);
        Assert.Equal("00:10:00", cluster["HttpRequest:ActivityTimeout"]);

        // Global values sit at the top; overrides go under Routes:{Id}, and a frontend with
        // neither override gets no section.
        IConfigurationSection logging = configuration.GetSection("ReverseProxyLogging");
        Assert.Equal(LogLevel.Warning, logging.GetValue<LogLevel>("LogLevel"));
        Assert.Equal(HttpLoggingFields.RequestPath | HttpLoggingFields.ResponseStatusCode, logging.GetValue<HttpLoggingFields>("LoggingFields"));
        Assert.Equal(1024, logging.GetValue<int>("RequestBodyLogLimit"));
        Assert.Equal(2048, logging.GetValue<int>("ResponseBodyLogLimit"));
        Assert.Equal(LogLevel.Debug, logging.GetValue<LogLevel>($"Routes:{open.Id}:LogLevel"));
        Assert.Equal(HttpLoggingFields.All, logging.GetValue<HttpLoggingFields>($"Routes:{cookie.Id}:LoggingFields"));
        Assert.Null(logging[$"Routes:{cookie.Id}:LogLevel"]);
        Assert.False(logging.GetSection($"Routes:{login.Id}").Exists());

        // RouteOptions holds only the sign-in values a frontend sets, so the anonymous route has
        // no entry.
        IConfigurationSection authorization = configuration.GetSection("ReverseProxyAuthorization");
        Assert.Equal("http://uac.internal", authorization["UacAddress"]);
        Assert.Equal("https://uac.example.com", authorization["UacPublicAddress"]);
        Assert.Equal("provider", authorization[$"RouteOptions:{login.Id}:ExternalProviderId"]);
        Assert.Equal("https://api.example.com/signin", authorization[$"RouteOptions:{login.Id}:OidcReturnUrl"]);
        Assert.Equal("key", authorization[$"RouteOptions:{login.Id}:ServiceKey"]);
        Assert.Equal("session", authorization[$"RouteOptions:{cookie.Id}:CookieName"]);
        Assert.False(authorization.GetSection($"RouteOptions:{open.Id}").Exists());

        // Each hostname becomes an SNI entry whose Path points at a file holding exactly the
        // stored bytes.
        foreach (WsgCertificate certificate in new[] { www, apiCertificate })
        {
            IConfigurationSection sni = configuration.GetSection($"Kestrel:Endpoints:Https:Sni:{certificate.Hostname}:Certificate");
            Assert.Equal(certificate.Password ?? "", sni["Password"]);
            Assert.Equal(certificate.Data, File.ReadAllBytes(sni["Path"]!));
        }
    }

    /// <summary>
    /// A certificate row exists but the settings row does not.
    /// </summary>
    [Fact]
    public async Task GenerateAndApplyWithoutSettingsFailsAndKeepsTheConfigurationAsItWas()
    {
        using WsgDbContext context = NewDatabase();
        context.Certificates.Add(new WsgCertificate { Hostname = "www.example.com", Data = [1] });
        await context.SaveChangesAsync();
        // An earlier file whose text and loaded value must both survive the failed run.
        const string previous = "{\"ReverseProxy\":{\"Routes\":{\"old\":{\"ClusterId\":\"old\"}}}}";
        File.WriteAllText(_generatedPath, previous);
        // Removing certs first lets the last assert show that no certificate file was written,
        // even though a certificate row exists.
        if (Directory.Exists("certs"))
        {
            Directory.Delete("certs", true);
        }
        IConfigurationRoot configuration = GeneratedConfiguration();

        // The method group is passed so the call runs inside ThrowsAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(new ConfigurationGeneratorService(context, configuration).GenerateAndApply);

        // Compared as text, so even a rewrite with the same meaning would fail here.
        Assert.Equal(previous, File.ReadAllText(_generatedPath));
        // The root loaded before the call still holds the old route, so no reload took place.
        Assert.Equal("old", configuration["ReverseProxy:Routes:old:ClusterId"]);
        Assert.False(Directory.Exists("certs"));
    }
}
