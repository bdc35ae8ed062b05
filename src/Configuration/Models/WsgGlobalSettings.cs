/*
 * Gateway-wide logging defaults and authorization backend addresses; the tests show generation
 * failing when no row exists, and a frontend may override level and fields.
 */
using Microsoft.AspNetCore.HttpLogging;

namespace JALTENIA.WebServiceGateway.Configuration.Models;

public class WsgGlobalSettings
{
    public int Id { get; set; }
    public LogLevel LoggingLevel { get; set; }
    public HttpLoggingFields LoggingFields { get; set; }
    public int RequestBodyLogLimit { get; set; }
    public int ResponseBodyLogLimit { get; set; }
    public string AuthorizationBackendUrl { get; set; } = "";
    public string PublicAuthorizationBackendUrl { get; set; } = "";
}
