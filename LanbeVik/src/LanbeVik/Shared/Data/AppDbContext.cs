/*
 * Entity Framework Core context that exposes each stored entity as a DbSet and, in
 * OnModelCreating, adds the indexes the entity attributes do not declare. The unique indexes allow
 * only one of each of the following: a user per normalized name, a user per normalized email, an
 * account summary per user, account, tag and currency, a bar per contract key, bar size and time,
 * a contract detail per key, and an initial amount per user and symbol key. The other indexes only
 * speed up lookups by user id or by list name.
 */
using Microsoft.EntityFrameworkCore;

namespace LanbeVik.Shared.Data
{
    public class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each property calls Set on every access instead of holding a field.
        /// </summary>
        public DbSet<EfAppUser> AppUsers => Set<EfAppUser>();
        public DbSet<EfTradeHistory> StoredTradeHistories => Set<EfTradeHistory>();
        public DbSet<EfPosition> StoredPositions => Set<EfPosition>();
        public DbSet<EfAccountSummary> StoredAccountSummaries => Set<EfAccountSummary>();
        public DbSet<EfBar> StoredBars => Set<EfBar>();
        public DbSet<EfContractDetail> StoredContractDetails => Set<EfContractDetail>();
        public DbSet<EfSymbolInitAmount> StoredSymbolInitAmounts => Set<EfSymbolInitAmount>();
        public DbSet<EfWatchList> WatchLists => Set<EfWatchList>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            LogTool.LogMethodEntry();
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<EfAppUser>()
                .HasIndex(e => e.NormalizedUserName)
                .IsUnique();

            modelBuilder.Entity<EfAppUser>()
                .HasIndex(e => e.NormalizedEmail)
                .IsUnique();

            modelBuilder.Entity<EfTradeHistory>()
                .HasIndex(e => e.UserId);

            modelBuilder.Entity<EfPosition>()
                .HasIndex(e => e.UserId);

            modelBuilder.Entity<EfAccountSummary>()
                .HasIndex(e => e.UserId);

            // A second summary row with the same user, account, tag and currency fails on save
            // instead of being added.
            modelBuilder.Entity<EfAccountSummary>()
                .HasIndex(e => new { e.UserId, e.Account, e.Tag, e.Currency })
                .IsUnique();

            // Bars of one contract key and bar size differ only by TimeUnix, so inserting an
            // existing timestamp again fails.
            modelBuilder.Entity<EfBar>()
                .HasIndex(e => new { e.ContractKey, e.BarSize, e.TimeUnix })
                .IsUnique();

            modelBuilder.Entity<EfContractDetail>()
                .HasIndex(e => e.ContractKey)
                .IsUnique();
            // Rows written outside EF, or with Source left at 0, get NoMatch (3) from the column
            // default, the same value the entity initializer sets.
            modelBuilder.Entity<EfContractDetail>()
                .Property(e => e.Source)
                .HasDefaultValue(ContractDetailSource.NoMatch);

            modelBuilder.Entity<EfSymbolInitAmount>()
                .HasIndex(e => new { e.UserId, e.SymbolKey })
                .IsUnique();

            modelBuilder.Entity<EfWatchList>()
                .HasIndex(e => e.ListName);
        }
    }
}
