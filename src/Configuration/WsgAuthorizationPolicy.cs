namespace JALTENIA.WebServiceGateway.Configuration;

/// <summary>
/// Written as the YARP route's AuthorizationPolicy; Anonymous is YARP's own name for a route open to all.
/// </summary>
public enum WsgAuthorizationPolicy
{
    Anonymous,
    JalteniaLogin,
    JalteniaCookie
}
