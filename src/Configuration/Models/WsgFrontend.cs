/*
 * One routed host and path bound to a backend through BackendId, with its authorization policy and
 * optional sign-in, logging and header settings.
 */
using Microsoft.AspNetCore.HttpLogging;

namespace JALTENIA.WebServiceGateway.Configuration.Models;

public class WsgFrontend
{
    public int Id { get; set; }
    public string Host { get; set; } = "";
    public string Path { get; set; } = "";
    public int BackendId { get; set; }
    public WsgAuthorizationPolicy Policy { get; set; }
    public string? ExternalProviderId { get; set; }
    public string? OidcReturnUrl { get; set; }
    public string? ServiceKey { get; set; }
    public string? CookieName { get; set; }
    /// <summary>
    /// The tests expect no per-route level entry when this is null.
    /// </summary>
    public LogLevel? LoggingLevel { get; set; }
    public HttpLoggingFields? LoggingFields { get; set; }
    public HeaderFlagsContainer? HeaderFlags { get; set; }
}
