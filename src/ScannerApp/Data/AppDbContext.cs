using System;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;

namespace TalleTro.ScannerApp.Data
{
    public class AppDbContext : DbContext
    {
        // Cloud database (PostgreSQL / Supabase) from appsettings.json
        public AppDbContext() { }

        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

        public DbSet<ProductEntity> Products { get; set; }
        public DbSet<Agency> Agencies { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<AgencyCategory> AgencyCategories { get; set; }
        public DbSet<CategoryRestriction> CategoryRestrictions { get; set; }
        public DbSet<ProductAgencyCategory> ProductAgencyCategories { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
            {
                var connectionString = new DatabaseConfigService().GetDatabaseConnectionString();
                optionsBuilder.UseNpgsql(ToNpgsqlConnectionString(connectionString));
            }
        }

        // Npgsql reads key=value strings only, not the postgresql://user:password@host:port/database form
        private static string ToNpgsqlConnectionString(string connectionString)
        {
            if (!connectionString.StartsWith("postgresql://"))
            {
                return connectionString;
            }

            var uri = new Uri(connectionString);
            var userInfo = uri.UserInfo.Split(':', 2);
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = uri.Host,
                Port = uri.Port > 0 ? uri.Port : NpgsqlConnection.DefaultPort,
                Database = uri.AbsolutePath.Trim('/'),
                Username = Uri.UnescapeDataString(userInfo[0]),
                Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : null
            };
            return builder.ConnectionString;
        }
    }
}
