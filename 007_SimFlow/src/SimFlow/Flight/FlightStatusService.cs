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
        public BehaviorEvent<FlightStatusChangedEventArgs> OnFlightPhaseUpdated { get => _OnFlightPhaseUpdated; }
        public BehaviorEvent<FmcPhaseChangedEventArgs> OnFmcPhaseUpdated { get => _OnFmcPhaseUpdated; }

        #region Flight Status

        private readonly FlightService _flightService;
        private readonly FmcService _fmcService;
        private readonly ProsimService _prosim;
        private readonly AirportLoaderService _airportLoaderService;
        private readonly WebSocketManager _webSocketManager;

        private readonly object _flightStatusLock = new object();
        private readonly object _flightPhaseLock = new object();

        private FlightPhase _currentFlightPhase = FlightPhase.PREFLIGHT;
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

        private bool IsAtOrigin()
        {
            return _flightService._CurrentAirport?.ICAO == _flightService._Origin;
        }

        private AirportPosition AtGate()
        {
            try
            {
                if (!_flightService._IsOnGround)
                    return null;

                object longData = _prosim.ReadDataRef(VariableType.Longitude);
                object latData = _prosim.ReadDataRef(VariableType.Latitude);

                Airport airportData = _airportLoaderService.GetAirportByLatLong(Convert.ToDouble(latData), Convert.ToDouble(longData), 5);
                AirportPosition airportPosition = airportData == null ? null : _airportLoaderService.FindNearestPosition(airportData.ICAO, Convert.ToDouble(latData), Convert.ToDouble(longData), 20);

                if ((object)_Gate != (object)airportPosition)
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

        private static bool IsAlignedWithRunway(double heading, double runwayHeading, double headingOffset = 10)
        {
            double diff = Math.Abs(heading - runwayHeading) % 360;
            double alignment = diff > 180 ? 360 - diff : diff;
            return alignment <= headingOffset;
        }

        #endregion

        #region FlightService Phases

        public FlightPhase GetFlightStatus()
        {
            FlightPhase newStatus = DetermineFlightStatus();

            lock (_flightPhaseLock)
            {
                if (newStatus != _currentFlightPhase)
                {
                    _OnFlightPhaseUpdated?.Emit(new FlightStatusChangedEventArgs(_currentFlightPhase, newStatus));
                    Logger.Log($"Flight phase changed from {_currentFlightPhase} to {newStatus}");
                    _currentFlightPhase = newStatus;
                }
            }

            return _currentFlightPhase;
        }

        private FlightPhase DetermineFlightStatus()
        {
            try
            {
                if (!_flightService.SimulatorReady) return _currentFlightPhase;

                FlightFmcPhase fmcPhase = _fmcService.DetermineCurrentFmcPhase();

                // Ground phases
                if (_flightService._IsOnGround)
                {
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
                return FlightPhase.PREFLIGHT;
            }
        }

        #region Origin Logic

        private FlightPhase OriginLogic()
        {
            if (!_fmcService.HasRoute)
                return _currentFlightPhase;

            // At Origin Airport - Shutdown
            if (_currentFlightPhase != FlightPhase.SHUTDOWN_ORIGIN
                && !_flightService._IsEngine1_Running && !_flightService._IsEngine2_Running
                && _flightService._Gen1Amps == 0 && _flightService._Gen2Amps == 0
                && _flightService._Eng1N2 < 1 && _flightService._Eng2N2 < 1
                && _flightService._ParkingBrake == true)
            {
                Logger.LogDebug("🟢 FlightService is shutdown.", null);
                return FlightPhase.SHUTDOWN_ORIGIN;
            }

            // At Origin Airport - Starting Engines
            if (_currentFlightPhase != FlightPhase.STARTUP
                && (_flightService._StartSolenoid1 || _flightService._StartSolenoid2)
                && _flightService._ParkingBrake == true)
            {
                Logger.LogDebug("🟡 FlightService is starting engines.", null);
                return FlightPhase.STARTUP;
            }

            // At Origin Airport - Positioned on Runway
            if (_currentFlightPhase != FlightPhase.POSITION_AND_HOLD)
            {
                var currentRunway = _flightService._OriginRunwayData?.Length > 0 ? _flightService._OriginRunwayData[0] : null;
                if (currentRunway != null)
                {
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

                    if ((_currentFlightPhase != FlightPhase.POSITION_AND_HOLD
                        && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running)
                        && isGroundOnRunway
                        && _flightService._SpeedGround <= 10
                        && _flightService._Strobes == 1 && _flightService.LightTaxi == 1
                        && IsAlignedWithRunway(_flightService._Heading, Convert.ToDouble(currentRunway["runway_magnetic_bearing"] ?? 0), 15))
                    {
                        Logger.LogDebug("🟠 FlightService is positioned on the runway.", null);
                        return FlightPhase.POSITION_AND_HOLD;
                    }
                }
            }

            // At Origin Airport - Ready for Taxi
            if (_currentFlightPhase != FlightPhase.READY_FOR_TAXI
                && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running
                && _flightService._Gen1Amps > 1 && _flightService._Gen2Amps > 1
                && _flightService._PackLeft != 0 && _flightService._PackRight != 0
                && _flightService.ParkingBrake == true
                && _flightService.LightTaxi == 0)
            {
                Logger.LogDebug("🟡 FlightService is ready for taxi.", null);
                return FlightPhase.READY_FOR_TAXI;
            }

            // At Origin Airport - Taxiing
            if (_currentFlightPhase != FlightPhase.TAXI_TO_RWY
                && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running
                && _flightService._Gen1Amps > 1 && _flightService._Gen2Amps > 1
                && _flightService._PackLeft != 0 && _flightService._PackRight != 0
                && _flightService.LightTaxi == 1)
            {
                Logger.LogDebug("🟡 FlightService is taxiing.", null);
                return FlightPhase.TAXI_TO_RWY;
            }

            // At Origin Airport - Take-off
            if (_currentFlightPhase != FlightPhase.TAKEOFF
                && _flightService._IsEngine1_Running && _flightService._IsEngine2_Running
                && _flightService._ParkingBrake == false
                && _flightService._SpeedGround >= 60
                && _flightService._FlapPosition == _flightService._TakeOffFlaps)
            {
                Logger.LogDebug("🔴 FlightService is taking off.", null);
                return FlightPhase.TAKEOFF;
            }

            return _currentFlightPhase;
        }

        #endregion

        #region Destination Logic

        private FlightPhase DestinationLogic()
        {
            // Touchdown
            if (_currentFlightPhase != FlightPhase.TOUCHDOWN
                && _flightService._SpeedGround < 80 && _flightService._FlapPosition == _flightService._LandingFlaps
                && _flightService._LightMainFixed1 == 1 && _flightService._LightMainFixed2 == 1
                && _flightService._LightRwy1 == 1 && _flightService._LightRwy2 == 1
                && _flightService.LightTaxi == 0
                && _flightService._VerticalSpeed <= 0)
            {
                Logger.LogDebug("FlightService is on the ground and landed.", null);
                return FlightPhase.TOUCHDOWN;
            }

            // Arrival
            if (_currentFlightPhase != FlightPhase.SHUTDOWN_DESTINATION
                && !_flightService._IsEngine1_Running && !_flightService._IsEngine2_Running
                && _flightService._ParkingBrake == true
                && _flightService.Seatbelt == 0)
            {
                Logger.LogDebug("🟢 FlightService is shutdown at destination.", null);
                return FlightPhase.SHUTDOWN_DESTINATION;
            }

            // Arrival
            if (_currentFlightPhase != FlightPhase.AT_DESTINATION
                && _flightService._SpeedGround < 1
                && (_flightService._IsEngine1_Running || _flightService._IsEngine2_Running)
                && (_flightService._ParkingBrake == true && _flightService.LightTaxi == 0)
                && _flightService.Seatbelt == 1)
            {
                Logger.LogDebug("FlightService is on the ground and parked at destination.", null);
                return FlightPhase.AT_DESTINATION;
            }

            Logger.LogDebug("FlightService is taxiing in to the gate.", null);
            return FlightPhase.TAXI_TO_GATE;
        }

        #endregion

        #region In-Air Logic

        private FlightPhase InAirLogic()
        {
            // Final Approach
            if (_currentFlightPhase != FlightPhase.LANDING
                && _flightService._IsGearDown
                && _flightService._FlapPosition == _flightService._LandingFlaps
                && _fmcService.CurrentFmcPhase == FlightFmcPhase.DESCENT)
            {
                Logger.LogDebug("FlightService is on final approach and landing.", null);
                return FlightPhase.LANDING;
            }

            // Approach
            if (_currentFlightPhase != FlightPhase.APPROACH
                && _currentFlightPhase != FlightPhase.LANDING
                && _fmcService.CurrentFmcPhase == FlightFmcPhase.DESCENT)
            {
                Logger.LogDebug("FlightService is on approach.", null);
                return FlightPhase.APPROACH;
            }

            // Arrival
            if (_fmcService.CurrentFmcPhase == FlightFmcPhase.ARRIVAL)
            {
                Logger.LogDebug("FlightService is on arrival.", null);
                return FlightPhase.ARRIVAL;
            }

            // Climb
            if (_currentFlightPhase != FlightPhase.CLIMB
                && _currentFlightPhase != FlightPhase.CRUISE
                && (!(!_flightService._FmaToga && _currentFlightPhase != FlightPhase.TAKEOFF)
                    || _fmcService.CurrentFmcPhase == FlightFmcPhase.CLIMB))
            {
                Logger.LogDebug("FlightService is airborne and climbing.", null);
                return FlightPhase.CLIMB;
            }

            // Early Cruise Detection
            if (_currentFlightPhase == FlightPhase.CLIMB
                && _currentFlightPhase != FlightPhase.CRUISE
                && _flightService._SeatBelt == 0  
                && _fmcService.CurrentFmcPhase == FlightFmcPhase.CLIMB
                && _flightService._FlapPosition == FlapPosition.UP)
            {
                Logger.LogDebug("Early cruise detected — stable and seatbelt off.", null);
                return FlightPhase.CRUISE;
            }

            // Cruise
            if (_currentFlightPhase != FlightPhase.CRUISE
                && ( (_flightService._CruiseAltitude > 0 && Math.Abs(_flightService._Altitude - _flightService._CruiseAltitude) <= 1000) ||
                    _fmcService.CurrentFmcPhase == FlightFmcPhase.EN_ROUTE))
            {
                Logger.LogDebug("FlightService is cruising.", null);
                return FlightPhase.CRUISE;
            }

            return _currentFlightPhase;
        }
        #endregion

        #endregion
        #endregion
    }
}
