/*
 * Entity Framework Core context for the local store of vector documents and boards, with provider
 * and connection taken from the options passed in.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Web.Services;

public class LocalDbContext : DbContext
{
    public DbSet<VectorDocument> VectorDocuments { get; set; } = null!;
    public DbSet<LocalBoardEntity> Boards { get; set; } = null!;
    
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Adds non-unique indexes on BoardId and NodeId for lookups, and makes Id the key of boards.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Configuratie voor VectorDocument
        modelBuilder.Entity<VectorDocument>().HasIndex(v => v.BoardId);
        modelBuilder.Entity<VectorDocument>().HasIndex(v => v.NodeId);
        
        // Configuratie voor LocalBoardEntity
        modelBuilder.Entity<LocalBoardEntity>().HasKey(b => b.Id);
    }
}
