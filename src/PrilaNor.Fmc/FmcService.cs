/*
 * Turns flight plan XML into cached plan fields and legs, and exposes them over HTTP and
 * WebSocket. It also relays both CDU screens from the simulator connection. When the simulator
 * connects, the CDU display data references are registered, and each update is parsed and
 * broadcast. When the web server connects, the routes are registered, readiness is signalled and a
 * two-second summary broadcast starts. Update or Load fills the fields and calls UpdateLegs, which
 * rebuilds Legs. DetermineCurrentFmcPhase classifies the first leg into a phase, and each phase
 * change raises an event and is sent to WebSocket clients.
 */
using EmbedIO;
using PrilaNor.Fmc.Event;
using PrilaNor.Helper;
using PrilaNor.Navigraph;
using PrilaNor.Prosim;
using PrilaNor.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using PrilaNor.Enums;

namespace PrilaNor.Fmc
{
    public class FmcService : IDisposable
    {
        /// <summary>
        /// Guards Legs and the locked runway legs. The scalar plan properties are written and read
        /// outside it.
        /// </summary>
        private readonly object _lock = new object();
        internal XDocument _plan;
        internal List<FlightPlanLeg> Legs { get; private set; } = new List<FlightPlanLeg>();
        internal string TailNumber { get; private set; }
        internal string FlightNumber { get; private set; }
        internal int CruiseLevel { get; private set; }
        internal string Origin { get; private set; }
        internal string OriginRunway { get; private set; }
        internal string Destination { get; private set; }
        internal string DestinationRunway { get; private set; }
        internal string RawRouteString { get; private set; }
        /// <summary>
        /// Each of these three properties returns a new filtered copy taken under the lock. The
        /// match on Via is exact and case-sensitive, so "SID" would not be counted.
        /// </summary>
        internal List<FlightPlanLeg> SIDLegs { get { lock (_lock) return Legs.Where(l => l.Via == "Sid").ToList(); } }
        internal List<FlightPlanLeg> STARLegs { get { lock (_lock) return Legs.Where(l => l.Via == "Star").ToList(); } }
        internal List<FlightPlanLeg> ApproachLegs { get { lock (_lock) return Legs.Where(l => l.Via == "Approach").ToList(); } }
        internal VSpeeds VSpeeds { get; private set; } = new VSpeeds();
        private readonly BehaviorEvent<FmcPhaseChangedEventArgs> _OnFmcPhaseChanged = new BehaviorEvent<FmcPhaseChangedEventArgs>();
        public BehaviorEvent<FmcPhaseChangedEventArgs> OnFmcPhaseChanged => _OnFmcPhaseChanged;
        public BehaviorEvent<string> OnOriginChanged { get; } = new BehaviorEvent<string>();
        public BehaviorEvent<string> OnDestinationChanged { get; } = new BehaviorEvent<string>();
        public BehaviorEvent<Dictionary<string, Object>[]> OnOriginRunwayData {get;} = new BehaviorEvent<Dictionary<string, object>[]>();
        public readonly BehaviorEvent<bool> OnReady = new BehaviorEvent<bool>();
        public FlightFmcPhase CurrentFmcPhase { get => _currentPhase; }
        public Dictionary<string, Object>[] OriginRunwayData { get; private set; }
        /// <summary>
        /// Serializes summary broadcasts, so overlapping timer callbacks cannot interleave their
        /// messages.
        /// </summary>
        readonly object _broadcastLock = new object();

        private FlightFmcPhase _currentPhase;
        LoggerService Logger = new LoggerService("FmcService");
        private readonly WebSocketManager _webSocket;
        private GlobalWebServer _webServer;
        private Timer _flightPlanBroadcastTimer;
        /// <summary>
        /// Runway legs kept from earlier plans. They supply the origin and destination ETAs in the
        /// summary after those legs leave the list.
        /// </summary>
        private FlightPlanLeg _lockedOriginLeg = null;
        private FlightPlanLeg _lockedDestLeg = null;
        private readonly NavigraphService _navigraphService;
        private readonly ProsimService _prosimService;
        public bool HasArrival = false;
        /// <summary>
        /// True when the last loaded route element carried a non-empty flightplan string.
        /// </summary>
        public bool HasRoute { get { return !string.IsNullOrEmpty(this.RawRouteString); } }
        public FmcService(GlobalWebServer globalWebServer, WebSocketManager webSocketManager,
            NavigraphService navigraphService, ProsimService prosimService)
        {
            _webServer = globalWebServer;
            _webSocket = webSocketManager;
            _navigraphService = navigraphService;
            _prosimService = prosimService;
            // The CDU subscriptions depend on the simulator link, so they are made from the
            // connection callback rather than here.
            _prosimService.Connected.Subscribe(OnConnected);
            OnReady.Emit(false);
            // Routes are registered again, and the broadcast timer restarted, on every connected
            // event. RegisterRoutes is not awaited, but it runs to completion synchronously
            // because it has no awaits.
            _webServer.Connected.Subscribe((sender, args) =>
            {
                if (args.IsConnected)
                {
                    Logger.LogDebug("Web server connected, registering flight plan routes.", null);
                    RegisterRoutes();
                }
            });
        }

        /// <summary>
        /// Disconnection events are ignored. Each new connection registers both CDU display
        /// references again.
        /// </summary>
        private void OnConnected(object sender, SimulatorConnectionEvent e)
        {
            if (e.Connected)
            {
                _prosimService.RegisterDataRef(PrilaNor.Enums.VariableType.CDU1_DISPLAY, onCdu1Display, 1000, true);
                _prosimService.RegisterDataRef(PrilaNor.Enums.VariableType.CDU2_DISPLAY, onCdu2Display, 1000, true);
            }
        }

        /// <summary>
        /// Returns an anonymous object of title, titlePage, scratchpad and the ordered line texts,
        /// each passed through Normalize. A missing element gives null, and a missing root gives an
        /// empty line list. Malformed XML throws to the caller.
        /// </summary>
        private object ParseCduDisplayXml(string xml)
        {
            var doc = XDocument.Parse(xml);
            var lines = doc.Root?.Elements("line").Select(e => Normalize(e.Value)).ToList() ?? new List<string>();

            // Reads the first child with that name from the root, or null when there is none.
            string Get(string name) => doc.Root?.Elements(name).FirstOrDefault()?.Value;

            return new
            {
                title = Normalize(Get("title")),
                titlePage = Normalize(Get("titlePage")),
                lines,
                scratchpad = Normalize(Get("scratchpad"))
            };
        }
        /// <summary>
        /// Accepts a string or any object by its ToString. Blank input is dropped without a
        /// broadcast.
        /// </summary>
        private void onCdu1Display(object obj)
        {
            var displayXml = obj as string ?? obj?.ToString();
            if (string.IsNullOrWhiteSpace(displayXml)) return;
            object payload;
            try
            {
                payload = ParseCduDisplayXml(displayXml);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to parse CDU1 display XML", ex);
                // On a parse failure, clients still receive the unparsed text under a raw key
                // rather than nothing.
                payload = new { raw = displayXml };
            }
            _webSocket.Broadcast(new WebSockMessage { Topic = "fmc/display/1", Payload = payload });
        }
        private void onCdu2Display(object obj)
        {
            var displayXml = obj as string ?? obj?.ToString();
            if (string.IsNullOrWhiteSpace(displayXml)) return;
            object payload;
            try
            {
                payload = ParseCduDisplayXml(displayXml);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to parse CDU2 display XML", ex);
                payload = new { raw = displayXml };
            }
            _webSocket.Broadcast(new WebSockMessage { Topic = "fmc/display/2", Payload = payload });
        }

        /// <summary>
        /// Disposing the previous timer first keeps repeated web server connections from stacking
        /// broadcasters.
        /// </summary>
        private void StartFlightPlanBroadcast()
        {
            _flightPlanBroadcastTimer?.Dispose();
            // Due time 0 fires at once, then every 2000 ms on a thread-pool thread.
            _flightPlanBroadcastTimer = new Timer(_ =>
            {
                // Stays silent until a plan has parsed; a failed Load sets _plan back to null and
                // stops the broadcasts again.
                if (_plan != null)
                {
                    BroadcastFlightPlanSummary();
                }
            }, null, 0, 2000);
        }

        private void BroadcastFlightPlanSummary()
        {
            lock (_broadcastLock)
            {
                List<FlightPlanLeg> legs;
                // A snapshot is taken under the lock so that UpdateLegs clearing the list cannot
                // break the enumeration below. The scalar fields are read without it.
                lock (_lock)
                {
                    legs = Legs.ToList();
                }
                var summaryPayload = new
                {
                    origin = Origin,
                    originRunway = OriginRunway,
                    destination = Destination,
                    destinationRunway = DestinationRunway,
                    flightNumber = FlightNumber,
                    tailNumber = TailNumber,
                    cruiseLevel = CruiseLevel,
                    etaOrigin= _lockedOriginLeg?.ETA,
                    etaDestination = _lockedDestLeg?.ETA,
                    rawRouteString = RawRouteString,
                    legs = legs.Where(l => l != null).Select(l => new {
                        displayString = l.DisplayString, via = l.Via, distance = l.Distance, bearing = l.Bearing, altitude = l.Altitude, latitude = l.Latitude, longitude = l.Longitude, ETA = l.ETA
                    }).ToList()
                };
                _webSocket.Broadcast(new WebSockMessage
                {
                    Topic = "flight/plan/summary",
                    Payload = summaryPayload
                });
            }
        }

        /// <summary>
        /// Sets up read-only JSON GET endpoints. Each request reads the current values at that
        /// moment.
        /// </summary>
        private async Task RegisterRoutes()
        {
            // Unlike most routes here, this one copies the list under the lock before serializing
            // it.
            _webServer.RegisterRoute("/flight-plan/legs", async (ctx, _) => { List<FlightPlanLeg> legs; lock (_lock) legs = Legs.ToList(); await GlobalWebServer.Json(ctx, legs); }, HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/xml", async (ctx, _) => await GlobalWebServer.Json(ctx, _plan), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/origin/runway", async (ctx, _) => await GlobalWebServer.Json(ctx, OriginRunway), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/origin", async (ctx, _) => await GlobalWebServer.Json(ctx, Origin), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/destination/runway", async (ctx, _) => await GlobalWebServer.Json(ctx, DestinationRunway), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/destination", async (ctx, _) => await GlobalWebServer.Json(ctx, Destination), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/vspeeds", async (ctx, _) => await GlobalWebServer.Json(ctx, VSpeeds), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/sids", async (ctx, _) => await GlobalWebServer.Json(ctx, SIDLegs), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/stars", async (ctx, _) => await GlobalWebServer.Json(ctx, STARLegs), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/approach", async (ctx, _) => await GlobalWebServer.Json(ctx, ApproachLegs), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/cruise", async (ctx, _) => await GlobalWebServer.Json(ctx, CruiseLevel), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/flight-number", async (ctx, _) => await GlobalWebServer.Json(ctx, FlightNumber), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/phase", async (ctx, _) => await GlobalWebServer.Json(ctx, CurrentFmcPhase), HttpVerbs.Get);
            _webServer.RegisterRoute("/flight-plan/leg", async (ctx, _) => await GlobalWebServer.Json(ctx, GetCurrentLeg()), HttpVerbs.Get);
            // Readiness is signalled only after every route exists, and the broadcast then begins.
            OnReady.Emit(true);
            StartFlightPlanBroadcast();
            Logger.Log("Flight plan routes registered successfully.");
        }

        /// <summary>
        /// Loads a flight plan from an XML string and parses relevant details.
        /// </summary>
        /// <remarks>
        /// Use this method when we're NOT initializing the flight plan for the first time.
        /// </remarks>
        /// <param name="xml"></param>
        public void Load(string xml)
        {
            try
            {
                var doc = XDocument.Parse(xml);
                this._plan = doc;
                TailNumber = doc.Descendants("tailnumber")?.FirstOrDefault()?.Value;
                // A missing or non-numeric cruise level becomes 0.
                CruiseLevel = int.TryParse(doc.Descendants("cruiseLevel")?.FirstOrDefault()?.Value, out var level) ? level : 0;
                FlightNumber = doc.Descendants("flightNumber")?.FirstOrDefault()?.Value;

                var fplNode = doc.Descendants("route")?.FirstOrDefault();
                if (fplNode != null)
                {
                    // Runway data is fetched here when the origin changes. Because OriginRunway is
                    // set just before, the next check sees equal values and does not fetch a
                    // second time.
                    if (fplNode.Element("origin")?.Value != Origin)
                    {
                        Origin = fplNode.Element("origin")?.Value;
                        OriginRunway = fplNode.Element("originRunway")?.Value;
                        GetOriginRunway();
                        OnOriginChanged?.Emit(Origin);
                    }
                    // Handles a runway change at an unchanged origin, for example "27L" becoming
                    // "09R" at the same airport.
                    if (fplNode.Element("originRunway")?.Value != OriginRunway)
                    {
                        OriginRunway = fplNode.Element("originRunway")?.Value;
                        GetOriginRunway();
                    }
                    // A missing or empty destination keeps the previous one, and an unchanged
                    // value emits nothing.
                    if (fplNode.Element("destination")?.Value != Destination)
                    {
                        if (!string.IsNullOrEmpty(fplNode.Element("destination")?.Value))
                        {
                            Destination = fplNode.Element("destination")?.Value;
                            OnDestinationChanged?.Emit(Destination);
                        }
                    }
                    // Unlike the destination, these two values are always overwritten, so they
                    // become null when the element is absent.
                    DestinationRunway = fplNode.Element("destinationRunway")?.Value;
                    RawRouteString = fplNode.Element("flightplan")?.Value;
                    // Legs are rebuilt by parsing the raw XML again. With no route element, the
                    // existing legs stay untouched.
                    UpdateLegs(xml);
                }

                // Without a vSpeeds element the previous speeds remain. An element that is present
                // but empty or unparsable becomes 0.
                var vspeedsNode = doc.Descendants("vSpeeds")?.FirstOrDefault();
                if (vspeedsNode != null)
                {
                    this.VSpeeds.V1 = int.TryParse(vspeedsNode.Element("v1")?.Value, out var v1) ? v1 : 0;
                    this.VSpeeds.VR = int.TryParse(vspeedsNode.Element("vr")?.Value, out var vr) ? vr : 0;
                    this.VSpeeds.V2 = int.TryParse(vspeedsNode.Element("v2")?.Value, out var v2) ? v2 : 0;
                    this.VSpeeds.VAPP = int.TryParse(vspeedsNode.Element("vapp")?.Value, out var vapp) ? vapp : 0;

                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error loading flight plan XML: ", ex);
                Logger.LogDebug("Errorloading flight plan XML", xml.ToString());
                // Any exception in the try resets the plan, legs, airports, route string and
                // speeds without emitting change events. TailNumber, FlightNumber, CruiseLevel,
                // OriginRunwayData and the phase keep their values. Because Origin is now null,
                // the next good plan fires OnOriginChanged again.
                _plan = null;
                lock (_lock)
                {
                    Legs.Clear();
                }
                Origin = null;
                OriginRunway = null;
                Destination = null;
                DestinationRunway = null;
                RawRouteString = null;
                this.VSpeeds = new VSpeeds();
            }
        }

        /// <summary>
        /// Get all the reunway information from the GetRunwayForAirport method.
        /// </summary>
        private void GetOriginRunway()
        {
            // If either value is blank, nothing is fetched and the previous OriginRunwayData is
            // kept.
            if (!string.IsNullOrWhiteSpace(Origin) && !string.IsNullOrWhiteSpace(OriginRunway))
            {
                try
                {
                    // The runway designator gets the "RW" prefix, so "27L" is looked up as
                    // "RW27L".
                    OriginRunwayData = _navigraphService.GetRunwayForAirport(Origin, "RW" + OriginRunway);
                    OnOriginRunwayData?.Emit(OriginRunwayData);
                    Logger.LogDebug($"Origin runway data for {Origin} RW{OriginRunway} loaded successfully.", OriginRunwayData);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to load origin runway data for {Origin} RW{OriginRunway}", ex);
                    // Emitting null on failure lets subscribers clear stale runway data instead of
                    // keeping the last good set.
                    OriginRunwayData = null;
                    OnOriginRunwayData?.Emit(OriginRunwayData);
                }
            }
        }

        /// <summary>
        /// Updates the internal flight plan from a new XML string.
        /// </summary>
        /// <remarks>
        /// Use this method when we're initializing the flight plan for the first time.
        /// </remarks>
        /// <param name="newXml">The new flight plan XML as a string.</param>
        public void Update(string newXml)
        {
            // Holding the lock across the whole reload keeps readers from seeing an emptied list
            // mid-load. Load and UpdateLegs lock again, which Monitor allows on the same thread.
            // Clearing here means a plan without a route still ends with no legs.
            lock (_lock)
            {
                Legs.Clear();
                Load(newXml);
            }
        }

        /// <summary>
        /// Updates the flight plan legs from the loaded XML document.
        /// Parses each leg and populates the Legs list with relevant data.
        /// </summary>
        public void UpdateLegs(string xml)
        {
            // Runs under the lock, so readers see either the old list or the completed new one.
            // Each leg element becomes one FlightPlanLeg, in document order.
            lock (_lock)
            {
                // With no route element, the method returns after this, leaving the list empty and
                // the locked runway legs unchanged.
                Legs.Clear();
                var doc = XDocument.Parse(xml);
                var route = doc.Descendants("route")?.FirstOrDefault();
                if (route == null) return;
                var legsXml = route.Element("legs")?.Elements("leg") ?? Enumerable.Empty<XElement>();
                foreach (var legElement in legsXml)
                {
                    // Decimals parse with the invariant culture, so "12.5" reads the same on any
                    // system locale. Any missing or unparsable number becomes 0.
                    var leg = new FlightPlanLeg
                    {
                        DisplayString = legElement.Element("displayString")?.Value,
                        Via = legElement.Element("via")?.Value,
                        Distance = double.TryParse(legElement.Element("distance")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var dist) ? dist : 0.0,
                        Bearing = double.TryParse(legElement.Element("bearing")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var bear) ? bear : 0.0,
                        Altitude = int.TryParse(legElement.Element("altitude")?.Value, out var alt) ? alt : 0,
                        Latitude = double.TryParse(legElement.Element("latitude")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ? lat : 0.0,
                        Longitude = double.TryParse(legElement.Element("longitude")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lng) ? lng : 0.0,
                        ETA = legElement.Element("ETA")?.Value,
                    };
                    Legs.Add(leg);
                }
                // Each plan's runway legs, with their times; a runway leg already flown keeps the last one seen.
                _lockedOriginLeg = Legs.Find(l => l.DisplayString != null && l.DisplayString.StartsWith("RW", StringComparison.OrdinalIgnoreCase) && l.Via == "Sid") ?? _lockedOriginLeg;
                // The first runway leg whose Via is not "Sid" is treated as the destination
                // runway, whatever its Via is.
                _lockedDestLeg = Legs.Find(l => l.DisplayString != null && l.DisplayString.StartsWith("RW", StringComparison.OrdinalIgnoreCase) && l.Via != "Sid") ?? _lockedDestLeg;
                // Compares against "Arrival" only; legs marked "Star" do not set this flag.
                HasArrival = Legs.Any(f => f.Via == "Arrival");
            }
        }

        /// <summary>
        /// The head of the list is taken as the active leg, so progress shows up only as plan
        /// updates drop legs from the front.
        /// </summary>
        public FlightPlanLeg GetCurrentLeg()
        {
            lock (_lock)
            {
                return Legs?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Recomputes the phase from the first leg and returns it. It only raises a change when the
        /// result differs from the stored phase.
        /// </summary>
        public FlightFmcPhase DetermineCurrentFmcPhase()
        {
            lock (_lock)
            {
                FlightFmcPhase newPhase = _currentPhase;
                // GetCurrentLeg takes the same lock again, which is allowed on the same thread.
                var currentLeg = GetCurrentLeg();
                try
                {
                    if (!Legs.Any() || currentLeg == null)
                    {
                        newPhase = FlightFmcPhase.Unknown;
                    }
                    else if ((currentLeg.DisplayString.StartsWith("RW") && (currentLeg.Via == "Sid") && (Legs.IndexOf(currentLeg) == 0)) || Legs.FindAll(f => f.DisplayString.StartsWith("RW")).Count == 0)
                    {
                        // AtOrigin applies while the first leg is a runway leg with Via "Sid", or
                        // when no leg starts with "RW". For example, [RW27 Sid, ABC Sid] gives
                        // AtOrigin; once RW27 is gone, [ABC Sid, …] gives Departure.
                        newPhase = FlightFmcPhase.AtOrigin;
                    }
                    else
                    {
                        // "Arrival" and "Star" both map to the Arrival phase.
                        switch (currentLeg.Via)
                        {
                            case "Sid":
                                newPhase = FlightFmcPhase.Departure;
                                break;

                            case "Enroute":
                                newPhase = FlightFmcPhase.Enroute;
                                break;

                            case "Arrival":
                            case "Star":
                                newPhase = FlightFmcPhase.Arrival;
                                break;

                            case "Approach":
                                newPhase = FlightFmcPhase.Approach;
                                break;

                            // Any unrecognised Via value is counted as Enroute.
                            default:
                                {
                                    newPhase = FlightFmcPhase.Enroute;
                                    break;
                                }
                        }
                    }
                }
                finally
                {
                    // The comparison and the change run in finally, so they still happen when the
                    // try block throws.
                    if (newPhase != _currentPhase)
                    {
                        // The event and the broadcast both run while _lock is held, and they read
                        // _currentPhase as the previous phase. The event receives the live Legs
                        // list rather than a copy.
                        OnFmcPhaseChanged?.Emit(new FmcPhaseChangedEventArgs(_currentPhase, newPhase, currentLeg, Legs));
                        // Broadcast phase change to WebSocket clients
                        _webSocket.Broadcast(new WebSockMessage
                        {
                            Topic = "flight/fmc/phase",
                            Payload = new { currentPhase = newPhase.ToString(), previousPhase = _currentPhase.ToString() }
                        });
                        Logger.LogDebug($"FMC Phase changed from {_currentPhase} to {newPhase}", null);
                        // Assigned last, so that the event, the payload and the log above all
                        // report the old value as previous.
                        _currentPhase = newPhase;

                    }
                }
                return _currentPhase;
            }
        }

        /// <summary>
        /// Checks if the aircraft is currently in the specified FMC phase.
        /// </summary>
        public bool IsInPhase(FlightFmcPhase phase) => _currentPhase == phase;

        /// <summary>
        /// Haversine great-circle distance on a sphere of 3440.1 nm. For example, 0°N to 1°N on one
        /// meridian gives c ≈ 0.017453 rad, which is about 60.04 nm.
        /// </summary>
        private double CalculateDistanceNm(double lat1, double lon1, double lat2, double lon2)
        {
            double R = 3440.1; // Radius of the earth in nautical miles
            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);
            double a =
                Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) *
                Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // atan2 of √a and √(1−a) stays accurate when the points are near each other or nearly
            // opposite.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return R * c;
        }

        private double ToRadians(double deg) => deg * (Math.PI / 180.0);

        public void Dispose()
        {
            _prosimService.Connected.Unsubscribe(OnConnected);
            // Logger disposal and the OnReady(false) signal run only in this branch, so they
            // happen only if the broadcast timer was started.
            if (_flightPlanBroadcastTimer != null)
            {
                _flightPlanBroadcastTimer.Dispose();
                _flightPlanBroadcastTimer = null;
                Logger.Dispose();
                OnReady.Emit(false);
            }
        }

        internal static string Normalize(string s)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            // Decodes HTML entities, then turns each backtick into a degree sign. For example,
            // "270`&amp;" becomes "270°&".
            return WebUtility.HtmlDecode(s).Replace('`', '°');
        }
    }

    /// <summary>
    /// Represents a VNAV leg in the flight plan (from XML).
    /// </summary>
    public class FlightPlanLeg
    {
        public string DisplayString { get; set; }
        public string Via { get; set; }
        /// <summary>
        /// Each numeric property of a leg is 0 when its XML value was missing or could not be
        /// parsed.
        /// </summary>
        public double Distance { get; set; }
        public double Bearing { get; set; }
        public int Altitude { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string ETA { get; set; }
    }

    /// <summary>
    /// Represents the flight plan V-Speeds.
    /// </summary>
    public class VSpeeds
    {
        /// <summary>
        /// Takeoff decision speed.
        /// </summary>
        public int V1 { get; set; }

        /// <summary>
        /// Rotate speed.
        /// </summary>
        public int VR { get; set; }

        /// <summary>
        /// Takeoff safety speed.
        /// </summary>
        public int V2 { get; set; }

        /// <summary>
        /// Approach speed.
        /// </summary>
        public int VAPP { get; set; }
    }
}
