/*
 * Loads airport data from an airports.xml file under the machine-wide application data folder and
 * serves it over HTTP. The constructor fixes the file path, emits a not-loaded state, and waits
 * for a connected web server before registering routes. LoadAirports must be called separately to
 * fill the in-memory list that the routes and lookup methods read; after a successful load,
 * IsLoaded turns true and OnAirportsLoaded is emitted again. The lookups find an airport by ICAO
 * code or nearby coordinates, a runway position by designator, and the airport position nearest a
 * point within a distance limit.
 */
using EmbedIO;
using PrilaNor.Helper;
using PrilaNor.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PrilaNor.Prosim
{
    /// <summary>
    /// Holds one airport element: its icao attribute, its name, its coordinates, its longest runway
    /// value, and the position elements under it.
    /// </summary>
    public class Airport
    {
        public string ICAO { get; set; }
        public string Name { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public List<AirportPosition> Positions { get; set; } = new List<AirportPosition>();
        public double LongestRunway { get; set; }
    }

    /// <summary>
    /// One named position of an airport. GetRunway finds runway positions by names of the form
    /// "Runway 22R".
    /// </summary>
    public class AirportPosition
    {
        public string Name { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Heading { get; set; }
        public double Elevation { get; set; }
        public string Key { get; set; }
    }

    public class AirportLoaderService
    {
        private readonly GlobalWebServer _webServer;
        public bool IsLoaded { get; private set; } = false;
        private List<Airport> _airports = new();
        private string _filePath;
        /// <summary>
        /// Emitted with false from the constructor and with true after each successful load; a
        /// failed load emits nothing.
        /// </summary>
        public BehaviorEvent<bool> OnAirportsLoaded = new();
        LoggerService Logger = new("AirportLoaderService", 1000, 30000);
        
        public AirportLoaderService(GlobalWebServer globalWebServer)
        {
            _webServer = globalWebServer;

            OnAirportsLoaded.Emit(IsLoaded);

            // The path ends in Prosim-AR\Database\airports.xml under
            // Environment.SpecialFolder.CommonApplicationData.
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prosim-AR");
            _filePath = Path.Combine(appDataPath, "Database", "airports.xml");

            _webServer.Connected.Subscribe((sender, args) =>
            {
                // Routes are registered only when the event reports a connected state.
                if (args.IsConnected)
                {
                    RegisterRoutes();
                }
            });
        }

        private async Task RegisterRoutes()
        {
            _webServer.RegisterRoute("/airports", async (ctx, _) =>
            {
                // Sends a summary of every airport sorted by name, without positions or runway
                // length; "/airport/:id" serves the full record.
                await GlobalWebServer.Json(ctx, _airports.OrderBy(a => a.Name).Select(a => new
                {
                    Icao = a.ICAO,
                    Name = a.Name,
                    Latitude = a.Latitude,
                    Longitude = a.Longitude
                }), HttpStatusCode.OK);
            }, HttpVerbs.Get);

            _webServer.RegisterRoute("/airport/:id", async (ctx, parameters) =>
            {
                // The id is upper-cased, and the lookup below also ignores case, so "egll" and
                // "EGLL" find the same airport. A missing parameter leaves icao null, which gets
                // 400.
                var icao = parameters.TryGetValue("id", out var param)
                    ? param.ToUpperInvariant()
                    : null;

                if (string.IsNullOrEmpty(icao))
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Missing airport ID", "text/plain", Encoding.UTF8);
                    return;
                }

                var airport = _airports.FirstOrDefault(a => a.ICAO.Equals(icao, StringComparison.OrdinalIgnoreCase));
                if (airport == null)
                {
                    ctx.Response.StatusCode = 404;
                    await ctx.SendStringAsync("Airport not found", "text/plain", Encoding.UTF8);
                    return;
                }

                await GlobalWebServer.Json(ctx, airport, HttpStatusCode.OK);
            }, HttpVerbs.Get);
        }

        public void LoadAirports()
        {
            if (!File.Exists(_filePath))
            {
                Logger.LogWarning($"❌ Airport file not found: {_filePath}");
                return;
            }

            try
            {
                var xdoc = XDocument.Load(_filePath);
                var airportElements = xdoc.Descendants("airport");

                foreach (var airportElement in airportElements)
                {
                    var airport = new Airport
                    {
                        ICAO = airportElement.Attribute("icao")?.Value,
                        Name = airportElement.Element("name")?.Value,
                        Latitude = Convert.ToDouble(airportElement.Element("lat")?.Value, CultureInfo.InvariantCulture),
                        Longitude = Convert.ToDouble(airportElement.Element("lon")?.Value, CultureInfo.InvariantCulture),
                        LongestRunway = Convert.ToDouble(airportElement.Element("longestRunway")?.Value, CultureInfo.InvariantCulture)
                    };

                    foreach (var pos in airportElement.Elements("position"))
                    {
                        AirportPosition position = new AirportPosition
                        {
                            Name = pos.Attribute("name")?.Value,
                            Latitude = Convert.ToDouble(pos.Element("lat")?.Value, CultureInfo.InvariantCulture),
                            Longitude = Convert.ToDouble(pos.Element("lon")?.Value, CultureInfo.InvariantCulture),
                            Heading = Convert.ToDouble(pos.Element("heading")?.Value, CultureInfo.InvariantCulture),
                            Elevation = Convert.ToDouble(pos.Element("elevation")?.Value, CultureInfo.InvariantCulture),
                            Key = pos.Element("key")?.Value,
                        };

                        airport.Positions.Add(position);
                    }

                    _airports.Add(airport);
                }
                IsLoaded = true;
                Logger.Log($"✅ Loaded {_airports.Count} airports from ProSim.");

                OnAirportsLoaded.Emit(IsLoaded);
            }
            catch (Exception ex)
            {
                Logger.LogError("❌ Error loading airports.xml: " + ex.Message, ex);
                _airports.Clear();
            }
        }


        /// <summary>
        /// Returns the list itself, not a copy, so callers see later loads.
        /// </summary>
        public List<Airport> GetAllAirports() => _airports;
        /// <summary>
        /// Compares codes ignoring case and returns null when no airport matches.
        /// </summary>
        public Airport GetAirportByICAO(string icao) => _airports.FirstOrDefault(a => a.ICAO.Equals(icao, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Keeps airports within distanceNM nautical miles of the point (0.5 by default) and
        /// returns the one with the smallest haversine distance, or null when none qualifies.
        /// </summary>
        public Airport GetAirportByLatLong(double latitude, double longitude, double distanceNM = 0.5)
        {
            return _airports
                .Where(a => GeoHelper.IsWithinDistanceOf(latitude, longitude, a.Latitude, a.Longitude, distanceNM))
                .OrderBy(a => GeoHelper.HaversineDistanceNM(latitude, longitude, a.Latitude, a.Longitude))
                .FirstOrDefault();
        }

        /// <summary>
        /// Parses a runway string (e.g. "01L", "22R", "07") and resolves the matching AirportPosition.
        /// </summary>
        public AirportPosition GetRunway(Airport airport, string runway)
        {
            if (string.IsNullOrWhiteSpace(runway))
            {
                Logger.LogWarning("Runway string is null or empty.");
                return null;
            }

            // Leading zeros are dropped and the side letter is optional. For example, "01L" gives
            // number "1" and side "L", so the search name is "Runway 1L"; "07" gives "Runway 7";
            // "22r" is upper-cased to "Runway 22R". Three digits or any letter other than L, R or
            // C fail the match and return null.
            var match = System.Text.RegularExpressions.Regex.Match(runway.ToUpper(), @"^0*(\d{1,2})([LRC]?)$");

            if (!match.Success)
            {
                Logger.LogWarning($"Invalid runway format: {runway}.");
                return null;
            }

            string runwayNumber = match.Groups[1].Value;
            string runwaySide = match.Groups[2].Value;

            string fullName = runwaySide == "" ? $"Runway {runwayNumber}" : $"Runway {runwayNumber}{runwaySide}";

            // A null airport gives null plus a warning rather than an exception; position names
            // are matched ignoring case.
            var result = airport != null ? airport.Positions.FirstOrDefault(p => p.Name.Equals(fullName, StringComparison.OrdinalIgnoreCase)) : null;
           
            if (result != null)
                Logger.LogDebug($"Runway {runway} resolved to {fullName} at airport {airport?.ICAO}.");
            else
                Logger.LogWarning($"Runway {runway} not found at airport {airport?.ICAO}.");

            return result;
        }

        /// <summary>
        /// Checks each position of the airport and keeps the closest one whose
        /// GeoHelper.CalculateDistance result is at most maxDistanceMeters (5 by default). The
        /// strict less-than keeps the first of equally distant positions. Returns null when the
        /// airport is unknown or no position is within the limit.
        /// </summary>
        public AirportPosition FindNearestPosition(string icao, double latitude, double longitude, double maxDistanceMeters = 5)
        {
            var airport = GetAirportByICAO(icao);
            if (airport == null)
            {
                Logger.LogWarning($"❌ Airport with ICAO {icao} not found.");
                return null;
            }

            AirportPosition nearest = null;
            double minDistance = double.MaxValue;

            foreach (var pos in airport.Positions)
            {
                
                double distance = GeoHelper.CalculateDistance(latitude, longitude, pos.Latitude, pos.Longitude);
                if (distance < minDistance && distance <= maxDistanceMeters)
                {
                    minDistance = distance;
                    nearest = pos;
                }
            }

            if(nearest != null)
                Logger.LogDebug($"Nearest position to ({latitude},{longitude}) is {nearest.Name} ({minDistance} meters)");
            else
                Logger.LogWarning($"No position within {maxDistanceMeters} meters at airport {icao}.");

            return nearest;
        }
    }
}
