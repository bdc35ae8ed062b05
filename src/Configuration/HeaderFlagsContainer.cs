using Microsoft.EntityFrameworkCore;

namespace JALTENIA.WebServiceGateway.Configuration;

/// <summary>
/// Stored with its frontend, in the Frontends table.
/// </summary>
[Owned]
public class HeaderFlagsContainer
{
    public bool IncludeXForwardedFor { get; set; }
    public bool IncludeXForwardedProto { get; set; }
    public bool IncludeXForwardedHost { get; set; }
    public bool IncludeXForwardedPrefix { get; set; }
    public bool RemoveXPoweredBy { get; set; }
}
