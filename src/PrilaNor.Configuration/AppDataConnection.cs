/*
 * Opens a linq2db SQLite connection to the database file at the given path.
 */
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;

namespace PrilaNor.Configuration;



public class AppDataConnection : LinqToDB.Data.DataConnection
{
    public AppDataConnection(string dbPath)
        : base("SQLite", $"Data Source={dbPath};") { }
}
