/*
 * Reads navigation data from a read-only SQLite database in the machine-wide application data
 * folder. It offers this data as query methods and, once the shared web server reports a
 * connection, as an HTTP route that returns an airport's frequencies as JSON. The constructor
 * opens a single shared connection straight away, and each query gets it through GetConnection,
 * which reopens it if it is not open. Every query copies each result row into a dictionary keyed
 * by column name and returns the rows as an array. Any failure is wrapped in a new exception that
 * carries only the original message. OnReady tells listeners whether the connection is usable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using PrilaNor.Helper;
using PrilaNor.Web;
using System.Data.SQLite;

namespace PrilaNor.Navigraph
{
    /// <summary>
    /// Provides access to Navigraph Jeppesen SQLite data (airports, frequencies, procedures, runways)
    /// using the System.Data.SQLite component.
    /// </summary>
    public class NavigraphService : IDisposable
    {
        /// <summary>
        /// Full path of the database file, built in the constructor from _basePath.
        /// </summary>
        private string _dbPath;
        private string _basePath;
        /// <summary>
        /// The one connection shared by every query; OpenConnection replaces it and CloseConnection
        /// closes and disposes it.
        /// </summary>
        private SQLiteConnection _connection;

        private GlobalWebServer _webServer;

        /// <summary>
        /// Set to false in the constructor, true after a successful open, and false again when
        /// opening fails.
        /// </summary>
        public BehaviorEvent<bool> OnReady = new BehaviorEvent<bool>();

        public NavigraphService(GlobalWebServer globalWebServer)
        {
            _webServer = globalWebServer;

            OnReady.Emit(false);

            // RegisterRoute is called again each time the server reports IsConnected as true; the
            // task returned by RegisterRoutes is not awaited.
            _webServer.Connected.Subscribe((sender, args) =>
            {
                if (args.IsConnected)
                {
                    RegisterRoutes();
                }
            });

            // CommonApplicationData is shared by all users, so every account on the machine reads
            // the same database file.
            string applicationDataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            _basePath = Path.Combine(applicationDataFolder, "Prosim-AR", "Navdata");
            _dbPath = Path.Combine(_basePath, "ng_jeppesen_prosim.s3db");
            // Opening here means a missing or unreadable file makes the constructor itself throw,
            // after OnReady has been set to false.
            OpenConnection();
        }
        private async Task RegisterRoutes()
        {
            // The handler reads the ":id" path segment from the parameters dictionary under the
            // key "id".
            _webServer.RegisterRoute("/navigraph/freq/:id", NavigraphFreqHandler, HttpVerbs.Get);
        }


        /// <summary>
        /// Sends the frequency rows for the airport code in the path as JSON with status 200; an
        /// unknown code gives an empty array, not an error. Any exception becomes a 500 plain-text
        /// response that contains the exception message.
        /// </summary>
        private async Task NavigraphFreqHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                // When "id" is absent, code stays null, the ToUpper call on the next line throws,
                // and the catch answers with 500.
                string code = parameters.TryGetValue("id", out var paramVal) ? paramVal.ToUpperInvariant() : null;
                await GlobalWebServer.Json(context, GetFrequenciesForAirport(code.ToUpper()), System.Net.HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await context.SendStringAsync($"Error processing request: {ex.Message}", "text/plain", Encoding.UTF8);
            }
        }


        private void OpenConnection()
        {
            try
            {
                // ReadOnly mode means the file must already exist and no statement can change it.
                string connectionString = $"Data Source={_dbPath};Mode=ReadOnly;";
                _connection = new SQLiteConnection(connectionString);
                _connection.Open();

                // Listeners hear true before the state check below; if that check throws, the
                // catch sends false right after.
                OnReady.Emit(true);

                if (_connection.State != ConnectionState.Open)
                {
                    throw new Exception("Failed to open database.");
                }


            }
            catch (Exception ex)
            {
                OnReady.Emit(false);
                // Only the message is carried over, behind a prefix; the original exception and
                // its stack trace are not attached as an inner exception.
                throw new Exception($"Error opening database connection: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the connection is null or not open. After it runs, _connection still
        /// points at the disposed object, whose state is no longer Open, so the next GetConnection
        /// call opens a fresh connection.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection != null && _connection.State == ConnectionState.Open)
            {
                _connection.Close();
                _connection.Dispose();
            }
        }

        /// <summary>
        /// Every query goes through here, so a closed connection is replaced on demand, and a
        /// failed reopen reaches the caller as the exception from OpenConnection.
        /// </summary>
        private SQLiteConnection GetConnection()
        {
            if (_connection == null || _connection.State != ConnectionState.Open)
            {
                OpenConnection();
            }
            return _connection;
        }

        /// <summary>
        /// Returns at most limit stations, nearest first, that lie within maxDistanceNm nautical
        /// miles of (lat, lon) and whose communication_type is in the listed set. Each row includes
        /// the computed distance_nm column.
        /// </summary>
        public Dictionary<string, object>[] GetFrequenciesForLocation(double lat, double lon, double maxDistanceNm, int limit = 20)
        {
            var results = new List<Dictionary<string, object>>();

            // Distance uses the spherical law of cosines with 3440.065 as the Earth's radius in
            // nautical miles. For example, two points one degree of latitude apart on the same
            // meridian give acos(cos 1°) = 0.017453 rad, and 0.017453 × 3440.065 ≈ 60.04 nm. The
            // inner query drops rows without coordinates before any distance is computed.
            var query = @"
                SELECT airport_identifier, area_code, callsign, communication_frequency, communication_type, 
                frequency_units, icao_code, latitude, longitude, distance_nm  FROM (
                    SELECT *, (
                        3440.065 * acos(
                            cos(radians(@lat)) * cos(radians(latitude)) *
                            cos(radians(longitude) - radians(@lon)) +
                            sin(radians(@lat)) * sin(radians(latitude))
                        )
                    ) AS distance_nm
                    FROM tbl_pv_airport_communication
                    WHERE latitude IS NOT NULL AND longitude IS NOT NULL
                )
                WHERE distance_nm <= @maxDistanceNm AND communication_type IN ('APP', 'ARR', 'ATI','CLD', 'CPT', 'CTL', 'DEP', 'DIR', 'OPS', 'RMP', 'TCA','TMA','TML', 'TWR', 'UNI')
                ORDER BY distance_nm ASC
                LIMIT @limit
                ";

            try
            {
                using (var command = new SQLiteCommand(query, GetConnection()))
                {
                    command.Parameters.AddWithValue("@lat", lat);
                    command.Parameters.AddWithValue("@lon", lon);
                    command.Parameters.AddWithValue("@maxDistanceNm", maxDistanceNm);
                    command.Parameters.AddWithValue("@limit", limit);
                    // The four parameters are bound by name, so the query text never includes the
                    // caller's values.
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var aid = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Each column name maps to its raw value; database NULLs arrive as
                                // DBNull.Value rather than null.
                                aid[reader.GetName(i)] = reader.GetValue(i);
                            }
                            results.Add(aid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failure to open the connection, reaches the caller
                // under this one prefix.
                throw new Exception($"Error querying nearby frequencies: {ex.Message}");
            }

            return results.ToArray();
        }
        /// <summary>
        /// Returns every column of each communication row for the airport whose frequency_units is
        /// 'C'. Unlike the other lookups, the code is matched exactly as given; the HTTP handler
        /// upper-cases it before calling.
        /// </summary>
        public Dictionary<string, object>[] GetFrequenciesForAirport(string airportCode)
        {
            var results = new List<Dictionary<string, object>>();

            try
            {
                using (var command = new SQLiteCommand(@"SELECT * FROM tbl_pv_airport_communication WHERE airport_identifier = @airportCode AND frequency_units = 'C'", GetConnection()))
                {
                    command.Parameters.AddWithValue("@airportCode", airportCode);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var aid = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                aid[reader.GetName(i)] = reader.GetValue(i);
                            }
                            results.Add(aid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error querying database: {ex.Message}");
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns the SID rows for one procedure at one airport, ordered by seqno so that rows
        /// come back in sequence order. Both identifiers are upper-cased before matching. A null
        /// argument makes ToUpper throw inside the try block, so it comes back wrapped as a query
        /// error.
        /// </summary>
        public Dictionary<string, object>[] GetSidForAirport(string airportCode, string sid)
        {
            var results = new List<Dictionary<string, object>>();

            try
            {
                using (var command = new SQLiteCommand("SELECT * FROM tbl_pd_sids WHERE airport_identifier = @airportCode AND procedure_identifier = @procedureIdentifier ORDER BY seqno", GetConnection()))
                {
                    command.Parameters.AddWithValue("@airportCode", airportCode.ToUpper());
                    command.Parameters.AddWithValue("@procedureIdentifier", sid.ToUpper());
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var aid = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                aid[reader.GetName(i)] = reader.GetValue(i);
                            }
                            results.Add(aid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error querying database: {ex.Message}");
            }

            return results.ToArray();
        }

        /// <summary>
        /// Same flow as GetSidForAirport, but it reads STAR rows from tbl_pe_stars, also ordered by
        /// seqno.
        /// </summary>
        public Dictionary<string, object>[] GetStarForAirport(string airportCode, string star)
        {
            var results = new List<Dictionary<string, object>>();

            try
            {
                using (var command = new SQLiteCommand("SELECT * FROM tbl_pe_stars WHERE airport_identifier = @airportCode AND procedure_identifier = @procedureIdentifier ORDER BY seqno", GetConnection()))
                {
                    command.Parameters.AddWithValue("@airportCode", airportCode.ToUpper());
                    command.Parameters.AddWithValue("@procedureIdentifier", star.ToUpper());
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var aid = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                aid[reader.GetName(i)] = reader.GetValue(i);
                            }
                            results.Add(aid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error querying database: {ex.Message}");
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns the runway rows for the given airport and runway identifier, both upper-cased.
        /// The query has no ORDER BY, so rows come back in whatever order SQLite returns them.
        /// </summary>
        public Dictionary<string, object>[] GetRunwayForAirport(string airportCode, string runway)
        {
            var results = new List<Dictionary<string, object>>();

            try
            {
                using (var command = new SQLiteCommand("SELECT * FROM tbl_pg_runways WHERE airport_identifier = @airportCode AND runway_identifier = @runwayIdentifier", GetConnection()))
                {
                    command.Parameters.AddWithValue("@airportCode", airportCode.ToUpper());
                    command.Parameters.AddWithValue("@runwayIdentifier", runway.ToUpper());
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var aid = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                aid[reader.GetName(i)] = reader.GetValue(i);
                            }
                            results.Add(aid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error querying database: {ex.Message}");
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns every column for the airport code after upper-casing it; an unknown code yields
        /// an empty array rather than an exception.
        /// </summary>
        public Dictionary<string, object>[] GetAirport(string airportCode)
        {
            var results = new List<Dictionary<string, object>>();

            try
            {
                using (var command = new SQLiteCommand("SELECT * FROM tbl_pa_airports WHERE airport_identifier = @airportCode", GetConnection()))
                {
                    command.Parameters.AddWithValue("@airportCode", airportCode.ToUpper());
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var aid = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                aid[reader.GetName(i)] = reader.GetValue(i);
                            }
                            results.Add(aid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error querying database: {ex.Message}");
            }

            return results.ToArray();
        }



        /// <summary>
        /// Errors from closing are written to the console instead of thrown, so disposing never
        /// passes them on to the caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                CloseConnection();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error disposing NavigraphService: {ex.Message}");
            }
            finally
            {

            }
        }


    }
}
