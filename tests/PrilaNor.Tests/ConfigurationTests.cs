using System;
using System.IO;
using System.Linq;
using LinqToDB.Mapping;
using PrilaNor.Configuration;
using PrilaNor.Tests.Support;
using Xunit;

namespace PrilaNor.Tests
{
    [Table("TestMigrationRows")]
    public class TestMigrationRow
    {
        [PrimaryKey, Identity] public int Id { get; set; }
        [Column] public string Name { get; set; }
    }

    public class ConfigurationTests
    {
        public ConfigurationTests() => TestEnvironment.Ensure();

        [Fact]
        public void ConfigYmlIsReadAndWrittenBack()
        {
            var service = ConfigurationService.Instance;
            var file = Path.Combine(TestEnvironment.ProgramData, "PrilaNor", "config.yml");
            string original = service.GetConfigValue("GeneralConfig", "SimulatorType");
            Assert.NotNull(service.GetConfigValue("GeneralConfig", "ProSimIP"));
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => service.GetConfigValue("GeneralConfig", "NoSuchKey"));
            try
            {
                service.SetConfigValue("GeneralConfig", "SimulatorType", "MSFS2020");
                service.SetNestedConfigValue("TestSection", "Inner", "Depth", 2);

                Assert.Equal("MSFS2020", service.GetConfigValue("GeneralConfig", "SimulatorType"));
                var text = File.ReadAllText(file);
                Assert.Contains("SimulatorType: MSFS2020", text);
                Assert.Contains("Depth: 2", text);
                Assert.True(service.GetSection("TestSection").ContainsKey("Inner"));
            }
            finally
            {
                service.ConfigurationData.Remove("TestSection");
                service.SetConfigValue("GeneralConfig", "SimulatorType", original);
            }
        }

        [Fact]
        public void DataServiceAppliesMigrationsAndSavesCountsListsDeletes()
        {
            var migrations = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Migrations");
            Directory.CreateDirectory(migrations);
            var migration = Path.Combine(migrations, "TestMigrationRows.sql");
            File.WriteAllText(migration, "CREATE TABLE IF NOT EXISTS TestMigrationRows (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);");

            using var service = new ConfigurationDataService();
            Assert.False(File.Exists(migration));
            service.DeleteAll<TestMigrationRow>();

            var row = new TestMigrationRow { Name = "first" };
            service.Save(row);
            service.Save(new TestMigrationRow { Name = "second" });
            row.Name = "renamed";
            service.Save(row);
            service.SaveMany(new[] { new TestMigrationRow { Id = row.Id, Name = "again" }, new TestMigrationRow { Id = 999, Name = "third" } }, r => r.Id);

            Assert.Equal(3, service.Count<TestMigrationRow>());
            Assert.Equal(new[] { "again", "second", "third" }, service.GetAll<TestMigrationRow>().Select(r => r.Name).OrderBy(n => n));

            service.DeleteById<TestMigrationRow>(row.Id);
            Assert.Equal(2, service.Count<TestMigrationRow>());
            service.DeleteAll<TestMigrationRow>();
            Assert.False(service.HasData<TestMigrationRow>());
        }
    }
}
