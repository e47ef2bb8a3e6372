using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

/// <summary>
/// The application's database, with the tables that storage reads; the caller chooses the provider.
/// </summary>
public class ValdaRiaDbContext(DbContextOptions<ValdaRiaDbContext> options) : DbContext(options)
{
    public DbSet<CompanyStorageProvider> CompanyStorageProviders => Set<CompanyStorageProvider>();

    public DbSet<MasterType> MasterTypes => Set<MasterType>();
}
