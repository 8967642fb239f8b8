/*
 * Mirrors the simulator's COM and NAV radio state into properties, broadcasts it on the "radios"
 * WebSocket topic, serves it at GET /radios and accepts POST /radios to tune frequencies. When
 * ProSim connects, OnProsimConnected builds one FlightVariable per radio value and registers a
 * DataRef for each VariableType not already in _dataRefs. The DataRef change callback writes the
 * matching property and calls SendRadiosToWebSocket. On disconnect every property is reset to -1
 * or false and the reset is broadcast. FMC origin and destination changes replace the airport
 * frequency lists looked up through NavigraphService, and a tune request writes DataRef values
 * that reach the properties only when the simulator reports them back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using EmbedIO;
using ProSimSDK;
using PrilaNor.Enums;
using PrilaNor.Fmc;
using PrilaNor.Helper;
using PrilaNor.Navigraph;
using PrilaNor.Prosim;
using PrilaNor.Radio.Model;
using PrilaNor.Web;
using WebSocketManager = PrilaNor.Web.WebSocketManager;

namespace PrilaNor.Radio
{
    public class RadioService : IDisposable
    {
        private readonly WebSocketManager _webSocket;

        private readonly GlobalWebServer _webServer;

        private readonly NavigraphService _navigraphService;

        private readonly ProsimService _prosimService;
        
        private readonly FmcService _fmcService;

        /// <summary>
        /// Rebuilt on every ProSim connect and set to null on disconnect; the DataRefs created from
        /// it live on in _dataRefs.
        /// </summary>
        private FlightVariable[] prosimRefs = null;

        /// <summary>
        /// One lock object per VariableType, created on first request; GetOrAdd returns the same
        /// stored object to every later caller for that type.
        /// </summary>
        private readonly ConcurrentDictionary<VariableType, object> _variableLocks = new ();
        
        private object GetLock(VariableType type) => _variableLocks.GetOrAdd(type, _ => new object());

        /// <summary>
        /// Filled only in OnProsimConnected and never cleared, so a reconnect finds every type
        /// present and registers nothing new; SetDataRefValue looks DataRefs up here.
        /// </summary>
        private Dictionary<VariableType, DataRef> _dataRefs = new();

        public bool Com1Active { get; private set; } = false;
        public bool Com2Active { get; private set; } = false;
        /// <summary>
        /// -1 marks a COM frequency with no simulator value, both before the first connect and
        /// after a disconnect.
        /// </summary>
        public int Com1ActiveFreq { get; private set; } = -1;
        public int Com1StandbyFreq { get; private set; } = -1;
        public int Com2ActiveFreq { get; private set; } = -1;
        public int Com2StandbyFreq { get; private set; } = -1;
        
        /// <summary>
        /// Empty until the FMC reports an airport; each change replaces the whole array with the
        /// Navigraph lookup result.
        /// </summary>
        public Dictionary<string, object>[] OriginCommunications { get; private set; } = [];
        public Dictionary<string, object>[] DestinationCommunications { get; private set; } = [];
        
        /// <summary>
        /// The NAV properties start at 0, unlike the COM ones, but are set to -1 on disconnect like
        /// them.
        /// </summary>
        public int Nav1ActiveFreq { get; private set; }
        public int Nav1StandbyFreq { get; private set; }
        public int Nav2ActiveFreq { get; private set; }
        public int Nav2StandbyFreq { get; private set; }
        
        private ThrottledNotifier _radioUpdateNotifier;

        public RadioService(
            GlobalWebServer globalWebServer,
            WebSocketManager webSocketManager,
            NavigraphService navigraphService,
            ProsimService prosimService,
            FmcService fmcService
            )
        {
            _webServer = globalWebServer; 
            _webSocket = webSocketManager;
            _navigraphService = navigraphService;
            _prosimService = prosimService;
            _prosimService.Connected.Subscribe(OnProsimConnected);
            _fmcService = fmcService;
            _fmcService.OnOriginChanged.Subscribe(OnOriginChanged);
            _fmcService.OnDestinationChanged.Subscribe(OnDestinationChanged);

            // Every change goes through this notifier instead of broadcasting directly, so the 500
            // ms interval given here governs how often the full payload is sent.
            _radioUpdateNotifier = new ThrottledNotifier(() => ActuallySendRadiosToWebSocket(), intervalMs: 500);

            // Routes are registered each time the web server reports a connection; the Task
            // returned by RegisterRoutes is not awaited.
            _webServer.Connected.Subscribe((sender, args) =>
            {
                if (args.IsConnected)
                {
                    RegisterRoutes();
                }
            });
        }

        private void SendRadiosToWebSocket()
        {
            _radioUpdateNotifier.Trigger();
        }
        
        /// <summary>
        /// The anonymous payload reads the properties at the moment the notifier fires, so it
        /// carries the latest values, not those at the time of the Trigger call.
        /// </summary>
        private void ActuallySendRadiosToWebSocket()
        {
            _webSocket.Broadcast(new WebSockMessage
            {
                Topic = "radios",
                Payload = new
                {
                    Com1Active,
                    Com2Active,
                    Com1ActiveFreq,
                    Com1StandbyFreq,
                    Com2ActiveFreq,
                    Com2StandbyFreq,
                    Nav1ActiveFreq,
                    Nav2ActiveFreq,
                    Nav1StandbyFreq,
                    Nav2StandbyFreq,
                    OriginCommunications,
                    DestinationCommunications
                }
            });
        }

        private void OnDestinationChanged(object? sender, string destination)
        {
            DestinationCommunications = _navigraphService.GetFrequenciesForAirport(destination);
            SendRadiosToWebSocket();
        }

        private void OnOriginChanged(object? sender, string origin)
        {
            OriginCommunications = _navigraphService.GetFrequenciesForAirport(origin);
            SendRadiosToWebSocket();
        }

        private void OnProsimConnected(object sender, SimulatorConnectionEvent e)
        {
            if (e.Connected)
            {
                // Each entry pairs a VariableType with a getter, a setter, its lock and a change
                // callback that stores the new value and schedules a broadcast, polled at 1000 ms.
                prosimRefs =
                [
                    FlightVariable.Create(VariableType.COM1_ACTIVE,
                        () => Com1Active, v => Com1Active = v, GetLock(VariableType.COM1_ACTIVE),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Com1Active = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.COM2_ACTIVE,
                        () => Com2Active, v => Com2Active = v, GetLock(VariableType.COM2_ACTIVE),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Com2Active = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.COM1_FREQ_ACTIVE,
                        () => Com1ActiveFreq, v => Com1ActiveFreq = v, GetLock(VariableType.COM1_FREQ_ACTIVE),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Com1ActiveFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.COM1_FREQ_STANDBY,
                        () => Com1StandbyFreq, v => Com1StandbyFreq = v, GetLock(VariableType.COM1_FREQ_STANDBY),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Com1StandbyFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.COM2_FREQ_ACTIVE,
                        () => Com2ActiveFreq, v => Com2ActiveFreq = v, GetLock(VariableType.COM2_FREQ_ACTIVE),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Com2ActiveFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.COM2_FREQ_STANDBY,
                        () => Com2StandbyFreq, v => Com2StandbyFreq = v, GetLock(VariableType.COM2_FREQ_STANDBY),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Com2StandbyFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.NAV1_ACTIVE,
                        () => Nav1ActiveFreq, v => Nav1ActiveFreq = v, GetLock(VariableType.NAV1_ACTIVE),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Nav1ActiveFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.NAV1_STANDBY,
                        () => Nav1StandbyFreq, v => Nav1StandbyFreq = v, GetLock(VariableType.NAV1_STANDBY),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Nav1StandbyFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.NAV2_ACTIVE,
                        () => Nav2ActiveFreq, v => Nav2ActiveFreq = v, GetLock(VariableType.NAV2_ACTIVE),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Nav2ActiveFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000),

                    FlightVariable.Create(VariableType.NAV2_STANDBY,
                        () => Nav2StandbyFreq, v => Nav2StandbyFreq = v, GetLock(VariableType.NAV2_STANDBY),
                        null, onDataChange: (newVal, oldVal) =>
                        {
                            Nav2StandbyFreq = newVal;
                            SendRadiosToWebSocket();
                        }, interval: 1000)
                ];

                foreach (var varRef in prosimRefs)
                {
                    // Skips types already registered, which happens on every reconnect; the
                    // existing DataRef then keeps the callback from the first connect, and that
                    // callback still writes the same property of this service.
                    if (!_dataRefs.ContainsKey(varRef.VariableType))
                    {
                        var dataRef = _prosimService.RegisterDataRef(varRef.VariableType,
                            varRef.Interval != 0 ? varRef.Interval : 1000, true);

                        // Subscribes through the delegate's Invoke method, so the DataRef calls
                        // the FlightVariable's callback directly with new and old values.
                        dataRef.onDataChange += varRef.OnDataChange.Invoke;

                        dataRef.Register();

                        // Storing the DataRef lets SetDataRefValue write to it for tune requests.
                        _dataRefs.Add(varRef.VariableType, dataRef);
                    }
                }
            }
            else
            {
                // The DataRefs stay registered; only the cached values are reset and a single
                // broadcast is scheduled with the cleared state.
                prosimRefs = null;
                Com1Active = false;
                Com2Active = false;
                Com1ActiveFreq = -1;
                Com1StandbyFreq = -1;
                Com2ActiveFreq = -1;
                Com2StandbyFreq = -1;
                Nav1ActiveFreq = -1;
                Nav1StandbyFreq = -1;
                Nav2ActiveFreq = -1;
                Nav2StandbyFreq = -1;
                SendRadiosToWebSocket();
            }
        }

        private async Task RegisterRoutes()
        {
            // GET returns the full radio state including both airport frequency lists, read from
            // the properties when the request is handled.
            _webServer.RegisterRoute("/radios", async (ctx, _) =>
            {
                await GlobalWebServer.Json(ctx, new
                {
                    this.Com1Active,
                    this.Com2Active,
                    this.Com1ActiveFreq,
                    this.Com1StandbyFreq,
                    this.Com2ActiveFreq,
                    this.Com2StandbyFreq,
                    this.Nav1ActiveFreq,
                    this.Nav2ActiveFreq,
                    this.Nav1StandbyFreq,
                    this.Nav2StandbyFreq,
                    this.OriginCommunications,
                    this.DestinationCommunications
                }, HttpStatusCode.OK);
            }, HttpVerbs.Get);

            // Same path as the GET route, told apart by HTTP verb.
            _webServer.RegisterRoute("/radios", TuneRadiosHandler, HttpVerbs.Post);
        }

        private async Task TuneRadiosHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            // Every frequency in the body is nullable; absent or null fields leave that radio
            // unchanged.
            var payload = await GlobalWebServer.ReadJsonBodyAsync<RadioModel>(context);
            
            // Before ProSim has connected _dataRefs is empty, so these calls do nothing.
            SetDataRefValue(VariableType.COM1_FREQ_ACTIVE, payload.Com1ActiveFreq);
            SetDataRefValue(VariableType.COM1_FREQ_STANDBY, payload.Com1StandbyFreq);
            SetDataRefValue(VariableType.COM2_FREQ_ACTIVE, payload.Com2ActiveFreq);
            SetDataRefValue(VariableType.COM2_FREQ_STANDBY, payload.Com2StandbyFreq);
            
            SetDataRefValue<int?>(VariableType.NAV1_ACTIVE, payload.Nav1ActiveFreq);
            SetDataRefValue<int?>(VariableType.NAV1_STANDBY, payload.Nav1StandbyFreq);
            SetDataRefValue<int?>(VariableType.NAV2_ACTIVE, payload.Nav2ActiveFreq);
            SetDataRefValue<int?>(VariableType.NAV2_STANDBY, payload.Nav2StandbyFreq);
            
            // The properties change only when a DataRef reports back through its change callback,
            // so this response can still show the values from before the request. Unlike GET, it
            // omits the airport frequency lists.
            await _webServer.SendJson(context, new
            {
                this.Com1Active,
                this.Com2Active,
                this.Com1ActiveFreq,
                this.Com1StandbyFreq,
                this.Com2ActiveFreq,
                this.Com2StandbyFreq,
                this.Nav1ActiveFreq,
                this.Nav2ActiveFreq,
                this.Nav1StandbyFreq,
                this.Nav2StandbyFreq,
            }, HttpStatusCode.OK);
        }

        public void Dispose()
        {
            // Only the ProSim connection handler is detached here.
            _prosimService.Connected.Unsubscribe(OnProsimConnected);
        }
        
        /// <summary>
        /// Writes a value to a registered DataRef. Nothing happens if the type has no DataRef, the
        /// value is null (for int? this means no value), or isValid returns false. If the DataRef
        /// is a DataRef of exactly T, the typed value property is set. Otherwise the value goes
        /// through the base value property.
        /// </summary>
        private void SetDataRefValue<T>(VariableType type, T value, Func<T, bool>? isValid = null)
        {
            if (_dataRefs.TryGetValue(type, out var dataRef))
            {
                if (value != null && (isValid == null || isValid(value)))
                {
                    if (dataRef is DataRef<T> typedDataRef)
                        typedDataRef.value = value;
                    else
                        dataRef.value = value;
                }
            }
        }
    }
}
