/*
 * Works out the aircraft's current flight phase from simulator readings held by the flight service
 * and from the FMC phase, and announces changes through behavior events. GetFlightStatus is the
 * entry point. Under a lock it calls DetermineFlightStatus, which picks origin, destination or
 * in-air logic from the on-ground flag and the current airport. When the result differs from the
 * stored phase, it emits the old and new phase and stores the new one. FMC phase changes from the
 * FMC service are forwarded unchanged to this class's own event.
 */
using PrilaNor.Enums;
using PrilaNor.Fmc;
using PrilaNor.Fmc.Event;
using PrilaNor.Flight.Event;
using PrilaNor.Helper;
using PrilaNor.Prosim;
using PrilaNor.Web;
using System;
using System.Linq;

namespace PrilaNor.Flight
{
    public class FlightStatusService
    {
        /// <summary>
        /// Emitted from GetFlightStatus with the old and new phase whenever a recomputed phase
        /// differs from the stored one.
        /// </summary>
        public BehaviorEvent<FlightStatusChangedEventArgs> OnFlightPhaseUpdated { get => _OnFlightPhaseUpdated; }
        /// <summary>
        /// Re-emits each FMC phase change received through the subscription made in the
        /// constructor.
        /// </summary>
        public BehaviorEvent<FmcPhaseChangedEventArgs> OnFmcPhaseUpdated { get => _OnFmcPhaseUpdated; }

        #region Flight Status

        private readonly FlightService _flightService;
        private readonly FmcService _fmcService;
        private readonly ProsimService _prosim;
        private readonly AirportLoaderService _airportLoaderService;
        private readonly WebSocketManager _webSocketManager;

        private readonly object _flightStatusLock = new object();
        /// <summary>
        /// Makes GetFlightStatus's compare, emit and store one step for concurrent callers.
        /// </summary>
        private readonly object _flightPhaseLock = new object();

        /// <summary>
        /// Last phase stored by GetFlightStatus, starting as Unknown. The phase rules compare
        /// against it, so their results depend on what earlier calls stored.
        /// </summary>
        private FlightPhase _currentFlightPhase = FlightPhase.Unknown;
        /// <summary>
        /// Last position found by AtGate, kept so that a change of position is logged once rather
        /// than on every call.
        /// </summary>
        private AirportPosition _Gate;

        private readonly BehaviorEvent<FlightStatusChangedEventArgs> _OnFlightPhaseUpdated = new BehaviorEvent<FlightStatusChangedEventArgs>();
        private readonly BehaviorEvent<FmcPhaseChangedEventArgs> _OnFmcPhaseUpdated = new BehaviorEvent<FmcPhaseChangedEventArgs>();

        private LoggerService Logger = new LoggerService("FlightStatusService");

        public FlightStatusService(
            ProsimService prosimService,
            FlightService flightService,
            AirportLoaderService airportLoaderService,
            GlobalWebServer globalWebServer,
            WebSocketManager webSocketManager,
            FmcService fmcService)
        {
            _prosim = prosimService;
            _flightService = flightService;
            _fmcService = fmcService;
            _airportLoaderService = airportLoaderService;
            _webSocketManager = webSocketManager;

            // Subscribing here forwards FMC phase events from construction onwards.
            _fmcService.OnFmcPhaseChanged.Subscribe(onFmcPhaseChanged);

            Logger.Log("FlightStatusService initialized.");
            Reset();
        }

        public FlightPhase CurrentFlightPhase => _currentFlightPhase;

        private void onFmcPhaseChanged(object sender, FmcPhaseChangedEventArgs e)
        {
            OnFmcPhaseUpdated?.Emit(e);
        }

        public void Reset()
        {
        }
        #region Helper Methods

        /// <summary>
        /// Compares the current airport's ICAO with the origin. With no current airport the left
        /// side is null, so this is true only if the origin is also null.
        /// </summary>
        private bool IsAtOrigin()
        {
            return _flightService._CurrentAirport?.ICAO == _flightService._Origin;
        }

        /// <summary>
        /// On the ground, looks up an airport within a search value of 5 of the simulator latitude
        /// and longitude, then the nearest position at that airport within 20. Returns null in the
        /// air, when nothing is found, or when any step throws.
        /// </summary>
        private AirportPosition AtGate()
        {
            try
            {
                if (!_flightService._IsOnGround)
                    return null;

                object longData = _prosim.ReadDataRef(VariableType.LONGITUDE);
                object latData = _prosim.ReadDataRef(VariableType.LATITUDE);

                Airport airportData = _airportLoaderService.GetAirportByLatLong(Convert.ToDouble(latData), Convert.ToDouble(longData), 5);
                AirportPosition airportPosition = airportData == null ? null : _airportLoaderService.FindNearestPosition(airportData.ICAO, Convert.ToDouble(latData), Convert.ToDouble(longData), 20);

                // Only a change from the stored value is stored and logged, so repeated calls at
                // the same position stay quiet.
                if (_Gate != airportPosition)
                {
                    _Gate = airportPosition;
                    Logger.LogDebug("AtGate changed to: " + (_Gate != null ? _Gate.Name : "null"), airportPosition);
                }

                return _Gate;
            }
            catch (Exception Ex)
            {
                Logger.LogError("Error finding the gate....", Ex);
                return null;
            }
        }

        private bool IsAtDestination()
        {
            return _flightService._CurrentAirport?.ICAO == _flightService._Destination;
        }

        /// <summary>
        /// Takes the smallest angle between two headings, wrapping at 360. Example: heading 355 and
        /// runway 5 give diff 350 and alignment 10, which is aligned with the default offset of 10
        /// but not with an offset of 9.
        /// </summary>
        private static bool IsAlignedWithRunway(double heading, double runwayHeading, double headingOffset = 10)
        {
            double diff = Math.Abs(heading - runwayHeading) % 360;
            double alignment = diff > 180 ? 360 - diff : diff;
            return alignment <= headingOffset;
        }

        #endregion

        #region FlightService Phases

        /// <summary>
        /// The event is emitted before _currentFlightPhase is assigned, and the return value is
        /// read after the lock is released.
        /// </summary>
        public FlightPhase GetFlightStatus()
        {
            lock (_flightPhaseLock)
            {
                FlightPhase newStatus = DetermineFlightStatus();
                if (newStatus != _currentFlightPhase)
                {
                    _OnFlightPhaseUpdated?.Emit(new FlightStatusChangedEventArgs(_currentFlightPhase, newStatus));
                    Logger.Log($"Flight phase changed from {_currentFlightPhase} to {newStatus}");
                    _currentFlightPhase = newStatus;
                }
            }

            return _currentFlightPhase;
        }

        /// <summary>
        /// Keeps the stored phase when the simulator is not ready, or when the aircraft is on the
        /// ground at neither origin nor destination. Any exception yields Unknown, which
        /// GetFlightStatus then treats as a change if the stored phase differs.
        /// </summary>
        private FlightPhase DetermineFlightStatus()
        {
            try
            {
                if (!_flightService.SimulatorReady) return _currentFlightPhase;

                FlightFmcPhase fmcPhase = _fmcService.DetermineCurrentFmcPhase();

                // Ground phases
                if (_flightService._IsOnGround)
                {
                    // Origin is tested first, so if origin and destination are the same airport,
                    // ground phases come from OriginLogic.
                    if (IsAtOrigin())
                        return OriginLogic();
                    if (IsAtDestination())
                        return DestinationLogic();
                }
                else if (!_flightService._IsOnGround)
                {
                    // In-air phases
                    return InAirLogic();
                }

                return _currentFlightPhase;
            }
            catch (Exception Ex)
            {
                Logger.LogError("Error determining the flightService phases....", Ex);
                return FlightPhase.Unknown;
            }
        }

        #region Origin Logic

        /// <summary>
        /// Without an FMC route the phase does not change. Otherwise the checks run in priority
        /// order and the first match wins. Each check is skipped when its phase is already stored,
        /// which lets the later checks be reached.
        /// </summary>
        private FlightPhase OriginLogic()
        {
            if (!_fmcService.HasRoute)
                return _currentFlightPhase;

            // At Origin Airport - Shutdown
            if (_currentFlightPhase != FlightPhase.Shutdown
                && !_flightService._IsEngine1_Running && !_flightService._IsEngine2_Running
                && _flightService._Gen1Amps == 0 && _flightService._Gen2Amps == 0
                && _flightService._Eng1N2 < 1 && _flightService._Eng2N2 < 1
                && _flightService._ParkingBrake == true)
            {
                // Reached with both engines off, both generators at zero amps, both N2 values
                // below 1 and the parking brake set.
                Logger.LogDebug("🟢 FlightService is shutdown.", null);
                return FlightPhase.Shutdown;
            }

            // At Origin Airport - Starting Engines
            if (_currentFlightPhase != FlightPhase.Startup
                && (_flightService._StartSolenoid1 || _flightService._StartSolenoid2)
                && _flightService._ParkingBrake == true)
            {
                // Either start solenoid, with the parking brake set, counts as engine start.
                Logger.LogDebug("🟡 FlightService is starting engines.", null);
                return FlightPhase.Startup;
            }

            // At Origin Airport - Positioned on Runway
            if (_currentFlightPhase != FlightPhase.OnRunway)
            {
                // Only the first origin runway entry is tested. With no runway data the on-runway
                // check is skipped entirely.
                var currentRunway = _flightService._OriginRunwayData?.Length > 0 ? _flightService._OriginRunwayData[0] : null;
                if (currentRunway != null)
                {
                    // The two out values are discarded; only the inside-runway result is used,
                    // with the displaced threshold distance passed in.
                    bool isGroundOnRunway = GeoHelper.IsOnRunway(
                        _flightService._Latitude,
                        _flightService._Longitude,
                        Convert.ToDouble(currentRunway["runway_latitude"]),
                        Convert.ToDouble(currentRunway["runway_longitude"]),
                        Convert.ToDouble(currentRunway["runway_true_bearing"]),
                        Convert.ToDouble(currentRunway["runway_length"]),
                        Convert.ToDouble(currentRunway["runway_width"]),
                        out double _, out double _,
                        Convert.ToDouble(currentRunway["displaced_threshold_distance"]));

                    // Needs both engines running, the aircraft inside the runway area, ground
                    // speed at most 10, strobe and taxi light values of 1, and a heading within 15
                    // of the magnetic bearing.
                    if ((_currentFlightPhase != FlightPhase.OnRunway
                        && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running)
                        && isGroundOnRunway
                        && _flightService._SpeedGround <= 10
                        && _flightService._Strobes == 1 && _flightService.LightTaxi == 1
                        && IsAlignedWithRunway(_flightService._Heading, Convert.ToDouble(currentRunway["runway_magnetic_bearing"] ?? 0), 15))
                    {
                        Logger.LogDebug("🟠 FlightService is positioned on the runway.", null);
                        return FlightPhase.OnRunway;
                    }
                }
            }

            // At Origin Airport - Ready for Taxi
            if (_currentFlightPhase != FlightPhase.ReadyForTaxi
                && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running
                && _flightService._Gen1Amps > 1 && _flightService._Gen2Amps > 1
                && _flightService._PackLeft != 0 && _flightService._PackRight != 0
                && _flightService.ParkingBrake == true
                && _flightService.LightTaxi == 0)
            {
                // Differs from Taxiing by needing the parking brake set and a taxi light value of
                // 0. Taxiing below needs taxi light 1, whatever the brake.
                Logger.LogDebug("🟡 FlightService is ready for taxi.", null);
                return FlightPhase.ReadyForTaxi;
            }

            // At Origin Airport - Taxiing
            if (_currentFlightPhase != FlightPhase.Taxiing
                && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running
                && _flightService._Gen1Amps > 1 && _flightService._Gen2Amps > 1
                && _flightService._PackLeft != 0 && _flightService._PackRight != 0
                && _flightService.LightTaxi == 1)
            {
                Logger.LogDebug("🟡 FlightService is taxiing.", null);
                return FlightPhase.Taxiing;
            }

            // At Origin Airport - Take-off
            if (_currentFlightPhase != FlightPhase.Takeoff
                && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running
                && _flightService._ParkingBrake == false
                && _flightService._SpeedGround >= 60
                && _flightService._FlapPosition == _flightService._TakeOffFlaps)
            {
                // Take-off needs the brake released, ground speed of at least 60 and flaps at the
                // take-off setting. Because the taxi check comes first, a taxi light value of 1 at
                // speed returns Taxiing unless Taxiing is already stored.
                Logger.LogDebug("🔴 FlightService is taking off.", null);
                return FlightPhase.Takeoff;
            }

            // No rule matched, so the stored phase is kept.
            return _currentFlightPhase;
        }

        #endregion

        #region Destination Logic

        /// <summary>
        /// Unlike the origin and in-air logic, these checks do not test the stored phase, and the
        /// fallback is TaxiIn. Any destination ground state that matches none of them reports
        /// TaxiIn on every call.
        /// </summary>
        private FlightPhase DestinationLogic()
        {
            // Touchdown
            if (_flightService._SpeedGround < 80 && _flightService._FlapPosition == _flightService._LandingFlaps
                && _flightService._LightMainFixed1 == 1 && _flightService._LightMainFixed2 == 1
                && _flightService._LightRwy1 == 1 && _flightService._LightRwy2 == 1
                && _flightService.LightTaxi == 0
                && _flightService._VerticalSpeed <= 0)
            {
                // Landed is tested first: ground speed below 80, landing flaps, the four listed
                // lights at 1, taxi light 0 and non-positive vertical speed win even when a later
                // check would also match.
                Logger.LogDebug("FlightService is on the ground and landed.", null);
                return FlightPhase.Landed;
            }

            // Arrival
            if (!_flightService._IsEngine1_Running && !_flightService._IsEngine2_Running
                && _flightService._ParkingBrake == true
                && _flightService.Seatbelt == 0)
            {
                // Needs both engines off, the parking brake set and a seatbelt value of 0.
                Logger.LogDebug("🟢 FlightService is shutdown at destination.", null);
                return FlightPhase.ShutdownAtDestination;
            }

            // Arrival
            if (_flightService._SpeedGround < 1
                && (_flightService._IsEngine1_Running || _flightService._IsEngine2_Running)
                && (_flightService._ParkingBrake == true && _flightService.LightTaxi == 0)
                && _flightService.Seatbelt == 1)
            {
                // Needs ground speed below 1, at least one engine running, the brake set, taxi
                // light 0 and seatbelt value 1. With seatbelt 0 and an engine still running, the
                // result falls through to TaxiIn.
                Logger.LogDebug("FlightService is on the ground and parked at destination.", null);
                return FlightPhase.ParkedAtDestination;
            }

            Logger.LogDebug("FlightService is taxiing in to the gate.", null);
            return FlightPhase.TaxiIn;
        }

        #endregion

        #region In-Air Logic

        /// <summary>
        /// Checks run from final approach back to cruise, and the first match wins. FMC state is
        /// read from the FMC service's CurrentFmcPhase property.
        /// </summary>
        private FlightPhase InAirLogic()
        {
            // Final Approach
            if (_currentFlightPhase != FlightPhase.FinalApproach
                && _flightService._IsGearDown
                && _flightService._FlapPosition == _flightService._LandingFlaps
                && _fmcService.CurrentFmcPhase == FlightFmcPhase.Approach)
            {
                // Needs gear down, landing flaps and the FMC in approach.
                Logger.LogDebug("FlightService is on final approach and landing.", null);
                return FlightPhase.FinalApproach;
            }

            // Approach
            if (_currentFlightPhase != FlightPhase.Approach
                && _currentFlightPhase != FlightPhase.FinalApproach
                && _fmcService.CurrentFmcPhase == FlightFmcPhase.Approach)
            {
                // Not chosen once FinalApproach is stored, so the phase is not stepped back from
                // final approach to approach.
                Logger.LogDebug("FlightService is on approach.", null);
                return FlightPhase.Approach;
            }

            // Arrival
            if (_fmcService.CurrentFmcPhase == FlightFmcPhase.Arrival)
            {
                // Has no stored-phase guard, so Arrival is returned on every call while the FMC
                // reports arrival.
                Logger.LogDebug("FlightService is on arrival.", null);
                return FlightPhase.Arrival;
            }

            // Climb
            if (_currentFlightPhase != FlightPhase.Climbing
                && _currentFlightPhase != FlightPhase.Cruising
                && (!(!_flightService._FmaToga && _currentFlightPhase != FlightPhase.Takeoff)
                    || _fmcService.CurrentFmcPhase == FlightFmcPhase.Departure))
            {
                // Outside Climbing and Cruising, this matches when FMA TOGA is active, when
                // Takeoff is stored, or when the FMC is in departure. Example: Takeoff stored with
                // TOGA off gives !(true && false), which is true, so Climbing.
                Logger.LogDebug("FlightService is airborne and climbing.", null);
                return FlightPhase.Climbing;
            }

            // Early Cruise Detection
            if (_currentFlightPhase == FlightPhase.Climbing
                && _currentFlightPhase != FlightPhase.Cruising
                && _flightService._SeatBelt == 0  
                && _fmcService.CurrentFmcPhase == FlightFmcPhase.Departure
                && _flightService._FlapPosition == FlapPosition.Up)
            {
                // Reached only from Climbing. A seatbelt value of 0, the FMC still in departure
                // and flaps up move to Cruising before the cruise altitude check.
                Logger.LogDebug("Early cruise detected — stable and seatbelt off.", null);
                return FlightPhase.Cruising;
            }

            // Cruise
            if (_currentFlightPhase != FlightPhase.Cruising
                && ( (_flightService._CruiseAltitude > 0 && Math.Abs(_flightService._Altitude - _flightService._CruiseAltitude) <= 1000) ||
                    _fmcService.CurrentFmcPhase == FlightFmcPhase.Enroute))
            {
                // Matches within 1000 of a positive cruise altitude, or when the FMC is en route.
                // Example: cruise altitude 35000 and altitude 34200 give a difference of 800, so
                // it matches.
                Logger.LogDebug("FlightService is cruising.", null);
                return FlightPhase.Cruising;
            }

            // No in-air rule matched, so the stored phase is kept.
            return _currentFlightPhase;
        }
        #endregion

        #endregion
        #endregion
    }
}
