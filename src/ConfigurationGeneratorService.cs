/*
 * Keeps a database context and an application configuration, each passed to the constructor and
 * stored in a read-only field assigned only there.
 */
using JALTENIA.WebServiceGateway.Database;
using Microsoft.Extensions.Configuration;

namespace JALTENIA.WebServiceGateway;

public partial class ConfigurationGeneratorService
{
    private readonly WsgDbContext _context;
    private readonly IConfiguration _configuration;
    public ConfigurationGeneratorService(WsgDbContext db, IConfiguration configuration)
    {
        _context = db;
        _configuration = configuration;
    }
}
