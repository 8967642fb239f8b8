using LinqToDB.Mapping;

namespace PrilaNor.Model
{
    /// <summary>A ProSim data ref's description, saved when ProSim connects.</summary>
    [Table("ProsimDefinitions")]
    public class ProsimDefinition
    {
        /// <summary>
        /// The data ref's name is the key, so each name has one row.
        /// </summary>
        [PrimaryKey]
        public string Name { get; set; }

        [Column]
        public string Description { get; set; }

        [Column]
        public string DataType { get; set; }

        [Column]
        public string DataUnit { get; set; }

        [Column]
        public bool CanRead { get; set; }

        [Column]
        public bool CanWrite { get; set; }
    }

    /// <summary>A configuration entry stored by the front-end: its name and value.</summary>
    [Table("Configuration")]
    public class ConfigurationModel
    {
        /// <summary>
        /// One row per ConfigName. A second insert with the same name fails on the key.
        /// </summary>
        [PrimaryKey]
        public string ConfigName { get; set; }

        [Column]
        public string ConfigValue { get; set; }
    }
}
