using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using MelviRix.DataCore.TestConfigDataAccess;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// The configuration database: a SQLite file, through EF Core. The parameterless constructor
    /// takes the file from the AppSettings key "DatabasePath" (relative to the program folder;
    /// default "Configdata.db"). It offers the object-context calls the data access code makes:
    /// AddObject (on each set), DeleteObject, Refresh and SaveChanges.
    /// </summary>
    public class ConfigdataEntities : DbContext
    {
        public const string DatabasePathKey = "DatabasePath";
        public const string DefaultDatabaseFile = "Configdata.db";

        private readonly string databasePath;

        static ConfigdataEntities()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        public ConfigdataEntities()
            : this(ConfigurationManager.AppSettings[DatabasePathKey] ?? DefaultDatabaseFile)
        {
        }

        public ConfigdataEntities(string databasePath)
        {
            this.databasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, databasePath);
        }

        public string DatabasePath
        {
            get { return databasePath; }
        }

        public DbSet<TBTest> TBTest { get; set; }
        public DbSet<TBNode> TBNode { get; set; }
        public DbSet<TBDevice> TBDevice { get; set; }
        public DbSet<TBChannel> TBChannel { get; set; }
        public DbSet<TBDirectory> TBDirectory { get; set; }
        public DbSet<TBCondition> TBCondition { get; set; }
        public DbSet<TBUser> TBUser { get; set; }
        public DbSet<TBRole> TBRole { get; set; }
        public DbSet<TBPermit> TBPermit { get; set; }
        public DbSet<TBSystemSetting> TBSystemSetting { get; set; }
        public DbSet<TBBench> TBBench { get; set; }
        public DbSet<TBTerminal> TBTerminal { get; set; }
        public DbSet<TBUserRole> TBUserRole { get; set; }
        public DbSet<TBRolePermit> TBRolePermit { get; set; }
        public DbSet<TBAnnex> TBAnnex { get; set; }

        /// <summary>
        /// Marks a row to be deleted by the next SaveChanges
        /// </summary>
        public void DeleteObject(object entity)
        {
            Remove(entity);
        }

        /// <summary>
        /// Stops tracking a row, so the next SaveChanges leaves it out
        /// </summary>
        public void Detach(object entity)
        {
            Entry(entity).State = EntityState.Detached;
        }

        /// <summary>
        /// Refreshes the rows of the collection from the database. StoreWins takes the stored
        /// values; ClientWins keeps the changed values to be written over the stored ones.
        /// </summary>
        public void Refresh(RefreshMode refreshMode, IEnumerable collection)
        {
            foreach (object entity in collection.Cast<object>().ToList())
            {
                var entry = Entry(entity);
                if (refreshMode == RefreshMode.StoreWins)
                {
                    entry.Reload();
                }
                else
                {
                    var values = entry.GetDatabaseValues();
                    if (values != null)
                    {
                        entry.OriginalValues.SetValues(values);
                    }
                }
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
                optionsBuilder.ReplaceService<IQueryTranslationPreprocessorFactory, LocalJoinPreprocessorFactory>();
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            MapTable<TBTest>(modelBuilder);
            MapTable<TBNode>(modelBuilder);
            MapTable<TBDevice>(modelBuilder);
            MapTable<TBChannel>(modelBuilder);
            MapTable<TBDirectory>(modelBuilder);
            MapTable<TBCondition>(modelBuilder);
            MapTable<TBUser>(modelBuilder);
            MapTable<TBRole>(modelBuilder);
            MapTable<TBPermit>(modelBuilder);
            MapTable<TBSystemSetting>(modelBuilder);
            MapTable<TBBench>(modelBuilder);
            MapTable<TBTerminal>(modelBuilder);
            MapTable<TBUserRole>(modelBuilder);
            MapTable<TBRolePermit>(modelBuilder);
            MapTable<TBAnnex>(modelBuilder);
        }

        private static void MapTable<T>(ModelBuilder modelBuilder) where T : class
        {
            var entity = modelBuilder.Entity<T>();
            entity.ToTable(typeof(T).Name);
            entity.HasKey("id");
            entity.Property("id").ValueGeneratedNever();
        }
    }

    public static class ConfigdataSetExtensions
    {
        /// <summary>
        /// Adds a row to be inserted by the next SaveChanges
        /// </summary>
        public static void AddObject<T>(this DbSet<T> set, T entity) where T : class
        {
            set.Add(entity);
        }
    }
}

namespace MelviRix.DataCore.TestConfigDataAccess
{
    /// <summary>
    /// Which values win when rows are refreshed from the database
    /// </summary>
    public enum RefreshMode
    {
        StoreWins = 1,
        ClientWins = 2,
    }
}
