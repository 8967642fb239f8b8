/*
 * Exercises configuration storage at two levels. The first is the singleton ConfigurationService,
 * whose get and set calls are checked against config.yml under TestEnvironment.ProgramData. The
 * second is ConfigurationDataService, which applies a SQL migration placed in the program's
 * Migrations folder and then saves, counts, lists and deletes RepositionPointModel rows. xUnit
 * builds a new instance for each test, so TestEnvironment.Ensure runs before every test.
 */
using System;
using System.IO;
using System.Linq;
using LinqToDB.Data;
using PrilaNor.Configuration;
using PrilaNor.Prosim.Model;
using PrilaNor.Tests.Support;
using Xunit;

namespace PrilaNor.Tests
{
    public class ConfigurationTests
    {
        public ConfigurationTests() => TestEnvironment.Ensure();

        [Fact]
        public void ConfigYmlIsReadAndWrittenBack()
        {
            var service = ConfigurationService.Instance;
            var file = Path.Combine(TestEnvironment.ProgramData, "PrilaNor", "config.yml");
            // Kept so the finally block can put SimulatorType back, because
            // ConfigurationService.Instance is shared with the other test classes that read this
            // value.
            string original = service.GetConfigValue("GeneralConfig", "SimulatorType");
            Assert.Contains($"ProSimIP: {service.GetConfigValue("GeneralConfig", "ProSimIP")}", File.ReadAllText(file));
            // An unknown key throws KeyNotFoundException rather than returning null or an empty
            // string.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => service.GetConfigValue("GeneralConfig", "NoSuchKey"));
            try
            {
                service.SetConfigValue("GeneralConfig", "SimulatorType", "MSFS2020");
                // Writes Depth two levels below TestSection; the assertions read it back from the
                // file text and through GetSection.
                service.SetNestedConfigValue("TestSection", "Inner", "Depth", 2);

                Assert.Equal("MSFS2020", service.GetConfigValue("GeneralConfig", "SimulatorType"));
                var text = File.ReadAllText(file);
                Assert.Contains("SimulatorType: MSFS2020", text);
                Assert.Contains("Depth: 2", text);
                Assert.True(service.GetSection("TestSection").ContainsKey("Inner"));
            }
            finally
            {
                // Runs even when an assertion fails, so the shared configuration does not keep the
                // test section or the changed simulator type.
                service.ConfigurationData.Remove("TestSection");
                service.SetConfigValue("GeneralConfig", "SimulatorType", original);
            }
        }

        [Fact]
        public void DataServiceAppliesMigrationsAndSavesCountsListsDeletes()
        {
            // PrilaNor.Prosim's migration, back in the program's Migrations folder with its table gone.
            using (var db = new ConfigurationDataService().CreateConnection())
            {
                // With the table dropped, the migration copied next has something to create when
                // the following ConfigurationDataService is built.
                db.Execute("DROP TABLE IF EXISTS RepositionPoints");
            }
            var migration = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Migrations", "RepositionPoints.sql");
            // The true argument overwrites a copy of the migration left in the folder by an
            // earlier run.
            File.Copy(TestEnvironment.Data("RepositionPoints.sql"), migration, true);

            using var service = new ConfigurationDataService();
            // Building the service applies the migration and removes its file, which is what this
            // assertion checks.
            Assert.False(File.Exists(migration));

            var row = new RepositionPointModel { PositionName = "first" };
            service.Save(row);
            service.Save(new RepositionPointModel { PositionName = "second" });
            row.PositionName = "renamed";
            service.Save(row);
            // SaveMany matches rows by the key selector. row.Id finds the renamed row and sets it
            // to "again", while Id 999 matches nothing and is added. That leaves three rows:
            // again, second and third.
            service.SaveMany(new[] { new RepositionPointModel { Id = row.Id, PositionName = "again" }, new RepositionPointModel { Id = 999, PositionName = "third" } }, r => r.Id);

            Assert.Equal(3, service.Count<RepositionPointModel>());
            Assert.Equal(new[] { "again", "second", "third" }, service.GetAll<RepositionPointModel>().Select(r => r.PositionName).OrderBy(n => n));

            service.DeleteById<RepositionPointModel>(row.Id);
            Assert.Equal(2, service.Count<RepositionPointModel>());
            service.DeleteAll<RepositionPointModel>();
            Assert.False(service.HasData<RepositionPointModel>());
        }
    }
}
