/*
 * Keeps a SQLite database file under the common application data folder and offers generic linq2db
 * helpers to read, write and delete rows. The constructor applies any pending SQL scripts first.
 * Every helper opens its own connection through CreateConnection and disposes it before returning,
 * so no connection is shared between calls. Save and DeleteById find rows through a public Id
 * property, while SaveMany matches rows with a caller-supplied key selector.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using PrilaNor.Configuration;


public class ConfigurationDataService : IDisposable
{
    private readonly string _dbPath;
    private readonly string _migrationsPath;

    public ConfigurationDataService()
    {
        string programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaNor");
        _dbPath = Path.Combine(programDataPath, "SimsationAI.db");
        _migrationsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Migrations");
        // Scripts run as soon as the object is created; a failing script does not stop
        // construction because ApplyMigrations catches errors per file.
        ApplyMigrations();
    }
    public void ApplyMigrations()
    {
        if (!Directory.Exists(_migrationsPath))
            Directory.CreateDirectory(_migrationsPath); // Ensure directory exists

        var migrationFiles = Directory.GetFiles(_migrationsPath, "*.sql"); // Get all SQL files

        foreach (var file in migrationFiles)
        {
            try
            {
                using (var db = CreateConnection())
                {
                    var sql = File.ReadAllText(file);
                    db.Execute(sql); // ✅ Run the SQL inside the file
                }
                // The file is deleted only after Execute succeeds, so a script that throws stays
                // in the folder and is retried the next time ApplyMigrations runs.
                File.Delete(file); // Delete after execution
                Console.WriteLine($"✅ Migration applied: {Path.GetFileName(file)}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Migration failed: {Path.GetFileName(file)} - {ex.Message}");
            }
        }
    }

    public AppDataConnection CreateConnection()
    {
        return new AppDataConnection(_dbPath);
    }

    /// <summary>
    /// Upserts each item by querying for a row with the same key, then inserting when none is found
    /// or updating when one is.
    /// </summary>
    public void SaveMany<T, TKey>(IEnumerable<T> items, Expression<Func<T, TKey>> keySelector) where T : class
    {
        using var db = CreateConnection();

        Func<T, TKey> getKey = keySelector.Compile();

        var table = db.GetTable<T>();

        foreach (var item in items)
        {
            var keyValue = getKey(item);
            // For value-type keys such as int this check never skips, so a key of 0 is still
            // looked up.
            if (keyValue == null) continue;

            // Build: item.KeyProperty == keyValue
            var exists = table.FirstOrDefault(BuildPredicate<T, TKey>(keySelector, keyValue));

            if (exists == null)
                db.Insert(item);
            else
                db.Update(item);
        }
    }

    /// <summary>
    /// Reuses the selector's own parameter and body so linq2db can translate the result to SQL; for
    /// example, x =&gt; x.Code with value "A" becomes x =&gt; x.Code == "A".
    /// </summary>
    private static Expression<Func<T, bool>> BuildPredicate<T, TKey>(
     Expression<Func<T, TKey>> keySelector,
     TKey value)
    {
        var param = keySelector.Parameters[0];
        var body = Expression.Equal(
            keySelector.Body,
            Expression.Constant(value, typeof(TKey)));
        return Expression.Lambda<Func<T, bool>>(body, param);
    }
    public int Count<T>() where T : class
    {
        using var db = CreateConnection();
        return db.GetTable<T>().Count();
    }

    public List<T> GetAll<T>() where T : class
    {
        using var db = CreateConnection();
        return db.GetTable<T>().ToList();
    }

    /// <summary>
    /// Builds t =&gt; (int)t.Id == id by reflection and deletes the matching rows in SQL. The
    /// Convert lets Id properties of other numeric types compare against the int argument.
    /// </summary>
    public void DeleteById<T>(int id) where T : class
{
    using var db = CreateConnection();
    var table = db.GetTable<T>();
     var idProperty = typeof(T).GetProperty("Id");
        if (idProperty == null)
            throw new InvalidOperationException("Model must have an Id property");
        
    var param = Expression.Parameter(typeof(T), "t");
    var predicate = Expression.Lambda<Func<T, bool>>(
        Expression.Equal(Expression.Convert(Expression.Property(param, idProperty), typeof(int)), Expression.Constant(id)),
        param);
    table.Delete(predicate);
}

    public void Save<T>(T obj) where T : class
    {
        using var db = CreateConnection();
        var idProperty = typeof(T).GetProperty("Id");
        if (idProperty == null)
            throw new InvalidOperationException("Model must have an Id property");
        // A null Id counts as 0; the unboxing cast throws if Id is not an int.
        var id = (int)(idProperty.GetValue(obj) ?? 0);

        // Id 0 means a new row: the database assigns the identity, which is written back into obj,
        // so a second Save of the same object updates it.
        if (id == 0)
        {
            var newId = db.InsertWithInt32Identity(obj);
            idProperty.SetValue(obj, newId);
        }
        else
        {
            db.Update(obj);
        }

    }

    public bool HasData<T>() where T : class
    {
        using var db = CreateConnection();
        return db.GetTable<T>().Any();
    }

    public void DeleteAll<T>() where T : class
    {
        using var db = CreateConnection();
        db.GetTable<T>().Delete();
    }
    /// <summary>
    /// Only logs; each method has already disposed its own connection.
    /// </summary>
    public void Dispose()
    {
        Console.WriteLine("🛑 Linq2Db connection closed.");
    }
}
