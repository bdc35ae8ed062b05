/*
 * Reads the global settings, frontends, backends and certificates from the database and turns them
 * into one JSON document. The document holds Kestrel SNI certificate bindings, global and
 * per-route logging options, per-route authorization options, and YARP routes and clusters. It is
 * written to appsettings.Generated.json, with each certificate written as its own .pfx file, and
 * then the configuration is reloaded. Routes are keyed by frontend Id and clusters by backend Id;
 * a route names its cluster through the frontend's BackendId. Any exception is printed to the
 * console and rethrown.
 */
using JALTENIA.WebServiceGateway.Configuration;
using JALTENIA.WebServiceGateway.Configuration.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Yarp.ReverseProxy.Configuration;

namespace JALTENIA.WebServiceGateway;

public partial class ConfigurationGeneratorService
{
    /// <summary>
    /// Steps run in a fixed order: load data, build the JSON, write the JSON, write the certificate
    /// files, then reload. The reload comes last so that it reads the files just written.
    /// </summary>
    public async Task GenerateAndApply()
    {
        try
        {
            // FirstAsync throws when no settings row exists. The catch below prints it and throws
            // it on to the caller; nothing is written and the running config stays as it was.
            WsgGlobalSettings globalSettings = await _context.GlobalSettings.AsNoTracking().FirstAsync();
            // AsNoTracking gives a read-only snapshot, so changes made to these entities later,
            // such as the HeaderFlags default set below, are never saved by the context.
            List<WsgFrontend> frontendRules = await _context.Frontends.AsNoTracking().ToListAsync();
            List<WsgBackend> backendRules = await _context.Backends.AsNoTracking().ToListAsync();
            List<WsgCertificate> certificates = await _context.Certificates.AsNoTracking().ToListAsync();

            // With a dynamic JObject, reading a missing property returns null. Each nested object
            // must therefore be created before members are set on it, which is why the skeleton is
            // built up front.
            dynamic yarpConfiguration = new JObject();
            yarpConfiguration.Kestrel = new JObject();
            yarpConfiguration.Kestrel.Endpoints = new JObject();
            yarpConfiguration.Kestrel.Endpoints.Https = new JObject();
            yarpConfiguration.Kestrel.Endpoints.Https.Sni = new JObject();
            yarpConfiguration.ReverseProxyLogging = new JObject();
            yarpConfiguration.ReverseProxyLogging.Routes = new JObject();
            yarpConfiguration.ReverseProxy = new JObject();
            yarpConfiguration.ReverseProxy.Routes = new JObject();
            yarpConfiguration.ReverseProxy.Clusters = new JObject();
            yarpConfiguration.ReverseProxyAuthorization = new JObject();
            List<Tuple<string,byte[]>> files = new List<Tuple<string, byte[]>>();
            foreach (WsgCertificate certificate in certificates)
            {
                // SNI entries are keyed by Hostname. If two certificates share a hostname, the
                // later one replaces the earlier entry in the JSON, but both .pfx files are still
                // written.
                yarpConfiguration.Kestrel.Endpoints.Https.Sni[certificate.Hostname] = new JObject();
                yarpConfiguration.Kestrel.Endpoints.Https.Sni[certificate.Hostname].Certificate = new JObject();
                // The name joins the certificate Id and the current Unix seconds. For example, Id
                // 7 at second 1000 gives "./certs/7_1000.pfx". Each run therefore writes new file
                // names rather than overwriting earlier ones.
                string certificatePath = "./certs/" + certificate.Id.ToString() + "_" + DateTimeOffset.Now.ToUnixTimeSeconds().ToString() + ".pfx";
                yarpConfiguration.Kestrel.Endpoints.Https.Sni[certificate.Hostname].Certificate.Path = certificatePath;
                // A null password is written as an empty string.
                yarpConfiguration.Kestrel.Endpoints.Https.Sni[certificate.Hostname].Certificate.Password = certificate.Password ?? "";
                files.Add(
                    new Tuple<string, byte[]>(
                        certificatePath,
                        certificate.Data));
            }
            // These global values apply to every route that has no override in
            // ReverseProxyLogging.Routes.
            yarpConfiguration.ReverseProxyLogging.LogLevel = globalSettings.LoggingLevel;
            yarpConfiguration.ReverseProxyLogging.LoggingFields = globalSettings.LoggingFields;
            yarpConfiguration.ReverseProxyLogging.RequestBodyLogLimit = globalSettings.RequestBodyLogLimit;
            yarpConfiguration.ReverseProxyLogging.ResponseBodyLogLimit = globalSettings.ResponseBodyLogLimit;
            yarpConfiguration.ReverseProxyAuthorization.UacAddress = globalSettings.AuthorizationBackendUrl;
            yarpConfiguration.ReverseProxyAuthorization.UacPublicAddress = globalSettings.PublicAuthorizationBackendUrl;
            yarpConfiguration.ReverseProxyAuthorization.RouteOptions = new JObject();
            foreach (WsgFrontend frontendRule in frontendRules)
            {
                // Only the two Jaltenia policies get authorization options. They are keyed by
                // frontend Id, the same key as the route, so options and route stay paired.
                if (frontendRule.Policy == WsgAuthorizationPolicy.JalteniaLogin)
                {
                    // Any other policy leaves the route without a RouteOptions entry.
                    yarpConfiguration.ReverseProxyAuthorization.RouteOptions[frontendRule.Id.ToString()] = new JObject();
                    yarpConfiguration.ReverseProxyAuthorization.RouteOptions[frontendRule.Id.ToString()].ExternalProviderId = frontendRule.ExternalProviderId;
                    yarpConfiguration.ReverseProxyAuthorization.RouteOptions[frontendRule.Id.ToString()].OidcReturnUrl = frontendRule.OidcReturnUrl;
                    yarpConfiguration.ReverseProxyAuthorization.RouteOptions[frontendRule.Id.ToString()].ServiceKey = frontendRule.ServiceKey;
                }
                else if(frontendRule.Policy == WsgAuthorizationPolicy.JalteniaCookie)
                {
                    yarpConfiguration.ReverseProxyAuthorization.RouteOptions[frontendRule.Id.ToString()] = new JObject();
                    yarpConfiguration.ReverseProxyAuthorization.RouteOptions[frontendRule.Id.ToString()].CookieName = frontendRule.CookieName;
                }
            }
            foreach (WsgFrontend frontendRule in frontendRules)
            {
                // A per-route logging entry exists only when at least one override is set. The two
                // checks below can index it safely because each implies this condition was true.
                if (frontendRule.LoggingLevel.HasValue || frontendRule.LoggingFields.HasValue)
                {
                    yarpConfiguration.ReverseProxyLogging.Routes[frontendRule.Id.ToString()] = new JObject();
                }
                if (frontendRule.LoggingLevel.HasValue)
                {
                    yarpConfiguration.ReverseProxyLogging.Routes[frontendRule.Id.ToString()].LogLevel = frontendRule.LoggingLevel;
                }
                if (frontendRule.LoggingFields.HasValue)
                {
                    yarpConfiguration.ReverseProxyLogging.Routes[frontendRule.Id.ToString()].LoggingFields = frontendRule.LoggingFields;
                }
                // The route key is the frontend Id, the same key used for its logging and
                // authorization entries. ClusterId is the BackendId string, which matches the
                // cluster keys written in the backend loop.
                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()] = new JObject();
                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()].ClusterId = frontendRule.BackendId.ToString();
                // The policy is written as its enum member name.
                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()].AuthorizationPolicy = frontendRule.Policy.ToString();
                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()].Match = new JObject();
                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()].Match.Path = frontendRule.Path;
                // Each route matches exactly one host.
                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()].Match.Hosts = new JArray(frontendRule.Host);

                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()].Transforms = new JArray();
                // A frontend with no HeaderFlags gets a default container. Because of
                // AsNoTracking, this stays in memory only.
                frontendRule.HeaderFlags ??= new HeaderFlagsContainer();
                List<JObject> allFlags = new List<JObject>
                {
                    new()
                    {
                        // One transform covers all X-Forwarded headers, and each flag switches its
                        // header between Set and Off. For example, with only IncludeXForwardedFor
                        // true, the result is For=Set and Proto, Host and Prefix=Off.
                        ["X-Forwarded"] = "Set",
                        ["For"] = frontendRule.HeaderFlags.IncludeXForwardedFor ? "Set" : "Off",
                        ["Proto"] = frontendRule.HeaderFlags.IncludeXForwardedProto ? "Set" : "Off",
                        ["Host"] = frontendRule.HeaderFlags.IncludeXForwardedHost ? "Set" : "Off",
                        ["Prefix"] = frontendRule.HeaderFlags.IncludeXForwardedPrefix ? "Set" : "Off",
                        ["HeaderPrefix"] = "X-Forwarded-"
                    }
                };
                // When this flag is set, a second transform strips X-Powered-By from every
                // response.
                if (frontendRule.HeaderFlags.RemoveXPoweredBy)
                {
                    allFlags.Add(new JObject(){
                        ["ResponseHeaderRemove"] = "X-Powered-By",
                        ["When"] = "Always"
                    });
                }
                yarpConfiguration.ReverseProxy.Routes[frontendRule.Id.ToString()].Transforms = new JArray(allFlags.ToArray());
            }

            foreach (WsgBackend backendRule in backendRules)
            {
                // Each backend becomes a cluster with a single destination, named by the backend's
                // Name.
                yarpConfiguration.ReverseProxy.Clusters[backendRule.Id.ToString()] = new JObject();
                yarpConfiguration.ReverseProxy.Clusters[backendRule.Id.ToString()].Destinations = new JObject();
                yarpConfiguration.ReverseProxy.Clusters[backendRule.Id.ToString()].Destinations[backendRule.Name] = new JObject();
                yarpConfiguration.ReverseProxy.Clusters[backendRule.Id.ToString()].Destinations[backendRule.Name].Address = backendRule.Address;
                yarpConfiguration.ReverseProxy.Clusters[backendRule.Id.ToString()].HttpRequest = new JObject();
                // Newtonsoft serializes this TimeSpan as "00:10:00". Every cluster gets the same
                // 10-minute activity timeout.
                yarpConfiguration.ReverseProxy.Clusters[backendRule.Id.ToString()].HttpRequest.ActivityTimeout = TimeSpan.FromMinutes(10);
            }
            // As a Windows service, files go under the application directory. Otherwise the root
            // is null, Path.Join drops it, and the relative paths resolve against the current
            // working directory.
            string? rootFolder = (WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null);
            System.IO.File.WriteAllText(Path.Join(rootFolder, "./appsettings.Generated.json"), JsonConvert.SerializeObject(yarpConfiguration, Formatting.Indented));
            // CreateDirectory does nothing if the folder already exists. It runs before the
            // certificate loop so that WriteAllBytes has a target folder.
            Directory.CreateDirectory(Path.Join(rootFolder, "./certs/"));
            foreach (var fileInfo in files)
            {
                System.IO.File.WriteAllBytes(Path.Join(rootFolder, fileInfo.Item1), fileInfo.Item2);
            }
            // The reload runs only when the injected configuration is an IConfigurationRoot.
            // Otherwise the files are written but nothing reloads here.
            if (_configuration is IConfigurationRoot configurationRoot)
            {
                configurationRoot.Reload();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("--------------");
            Console.WriteLine(e.Message);
            Console.WriteLine(e.StackTrace);
            Console.WriteLine("--------------");
            // A bare throw keeps the original stack trace. If the failure happens partway through
            // writing, files written before it stay on disk.
            throw;
        }
    }
}
