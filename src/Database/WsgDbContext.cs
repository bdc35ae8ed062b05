/*
 * Entity Framework Core context for the four configuration tables; each set is fetched through
 * Set<T>() on every access rather than kept in a field.
 */
using JALTENIA.WebServiceGateway.Configuration.Models;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.WebServiceGateway.Database;

public class WsgDbContext : DbContext
{
    public WsgDbContext(DbContextOptions<WsgDbContext> options) : base(options)
    {
    }

    public DbSet<WsgGlobalSettings> GlobalSettings => Set<WsgGlobalSettings>();
    public DbSet<WsgFrontend> Frontends => Set<WsgFrontend>();
    public DbSet<WsgBackend> Backends => Set<WsgBackend>();
    public DbSet<WsgCertificate> Certificates => Set<WsgCertificate>();
}
