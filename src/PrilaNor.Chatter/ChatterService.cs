/*
 * Runs the simulator-side work once a connection exists. When the wrapper reports a connection,
 * Start launches a background worker that maps the COM radio client events and registers the
 * two-field location definition and its data request. Incoming data is routed by request id in
 * DataRxEvent. Each connection change calls Start or Stop first and is then passed on through
 * OnConnected, so subscribers hear of it only after the worker has been started or cancelled.
 * Dispose stops the service and removes the handlers added in the constructor.
 */
using System;
using System.ComponentModel;
using PrilaNor.Chatter.Simconnect;
using PrilaNor.Chatter.Simconnect.Enums;
using PrilaNor.Configuration;
using PrilaNor.Helper;
using PrilaNor.Navigraph;
using PrilaNor.Simconnect.Helper.Delegates;
using PrilaNor.Simconnect.Helper.Enum;
using PrilaNor.Simconnect.Helper.Interface;
using PrilaNor.Simconnect.Helper.Model;

namespace PrilaNor.Chatter;

public class ChatterService : IDisposable
{
    private readonly NavigraphService _navigraphService;
    private readonly ConfigurationService _configService;
    private readonly ISimConnectWrapper _simConnect;
    private BackgroundWorker _backgroundWorker;
    private bool _isRunning;
    private bool _isConnected;
    /// <summary>
    /// Passes on the wrapper's connection state, emitted only after Start or Stop has handled it.
    /// </summary>
    public BehaviorEvent<bool> OnConnected = new();

    public ChatterService(NavigraphService navigraphService, ConfigurationService configService,
        ISimConnectWrapper simConnect)
    {
        _navigraphService = navigraphService;
        _configService = configService;
        _simConnect = simConnect;
        
        _isConnected = false;
        _simConnect.OnConnected.Subscribe(OnSimconnectConnected);
        _simConnect.DataRxEvent += DataRxEvent;

        // Cancellation must be enabled because Stop calls CancelAsync, which throws
        // InvalidOperationException on a worker that doesn't support it.
        _backgroundWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
        _backgroundWorker.DoWork += DoWork;
    }

    /// <summary>
    /// Runs on a thread-pool thread. It does the registration once and returns, which frees the
    /// worker for a later RunWorkerAsync.
    /// </summary>
    private void DoWork(object? sender, DoWorkEventArgs e)
    {
        try
        {
            CreateDataRefs();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error creating data references: " + ex.Message);
            // Not running, so that the next connection tries again.
            _isRunning = false;
        }
    }

    /// <summary>
    /// The raw request number is cast to DataRequests. A number outside the enum, such as 7,
    /// reaches the default case and is logged. Each case acts only when the first data element is
    /// the expected struct.
    /// </summary>
    private void DataRxEvent(SimObjectDataEventArgs args)
    {
        switch ((DataRequests)args.Request)
        {
            case DataRequests.RadioData:
                if (args.Data.Length > 0 && args.Data[0] is RadioDataState radioData)
                {
                    Console.WriteLine($"Radio Data: {radioData.Com1Frequency} {radioData.Com2Frequency}");
                }
                break;
            case DataRequests.LocationData:
                if (args.Data.Length > 0 && args.Data[0] is LocationDataState locationData)
                {
                }

                break;
            default:
                Console.WriteLine($"Unhandled request: {args.Request}");
                break;
        }
    }

    /// <summary>
    /// e is true on connect and false on disconnect. _isConnected is set before Start or Stop runs.
    /// </summary>
    private void OnSimconnectConnected(object? sender, bool e)
    {
        _isConnected = e; 
        
        if (e)
        {
            Start();
        }
        else
        {
            Stop();
        }

        OnConnected.Emit(e);
    }

    public void Start()
    {
        // Repeated connect notifications do nothing while the service is marked running.
        if (_isRunning) return;
        // Skipping a busy worker avoids the InvalidOperationException that RunWorkerAsync throws
        // while a run is still in progress. The service is still marked running in that case.
        if (_backgroundWorker != null && !_backgroundWorker.IsBusy)
        {
            _backgroundWorker.RunWorkerAsync();
        }

        _isRunning = true;
    }

    public void Stop()
    {
        // Without this guard a disconnect that arrives before any Start would cancel an idle
        // worker.
        if (!_isRunning) return;
        try
        {
            _backgroundWorker?.CancelAsync();
        }
        catch (AggregateException)
        {
        }

        _isRunning = false;
    }

    private void MapClientEvents()
    {
        _simConnect.MapClientEventToSimEvent(Events.COM_RADIO_SET, "COM_RADIO_SET");
        _simConnect.MapClientEventToSimEvent(Events.COM2_RADIO_SET, "COM2_RADIO_SET");
        
        _simConnect.MapClientEventToSimEvent(Events.COM1_RADIO_HZ_SET, "COM1_RADIO_HZ_SET");
        _simConnect.MapClientEventToSimEvent(Events.COM2_RADIO_HZ_SET, "COM2_RADIO_HZ_SET");
        
        _simConnect.MapClientEventToSimEvent(Events.COM_RADIO_SET_HZ, "COM_RADIO_SET_HZ");
        _simConnect.MapClientEventToSimEvent(Events.COM2_RADIO_SET_HZ, "COM2_RADIO_SET_HZ");
    }

    private void CreateDataRefs()
    {
        MapClientEvents();
        // Fields are added in the same order as LocationDataState's Latitude and Longitude,
        // because the registered struct is filled in definition order. Events are mapped first,
        // and the struct is registered before data is requested on it.
        _simConnect.AddToDataDefinition(DataDefinitions.LocationData, "Plane Latitude",
            "degrees", SimDataType.Float64, 0);
        _simConnect.AddToDataDefinition(DataDefinitions.LocationData, "Plane Longitude",
            "degrees", SimDataType.Float64, 0);
        _simConnect.RegisterDataDefineStruct<LocationDataState>(DataDefinitions.LocationData);

        _simConnect.RequestDataOnSimObject(DataRequests.LocationData,
            DataDefinitions.LocationData, SimFrameType.Second, SimRequestType.Default, 0,
            5, 0);
    }

    public void Dispose()
    {
        // Stop runs first, then both handlers are detached, so the wrapper stops calling into the
        // disposed service.
        Stop();
        _simConnect.OnConnected.Unsubscribe(OnSimconnectConnected);
        _simConnect.DataRxEvent -= DataRxEvent;
        _backgroundWorker?.Dispose();
    }
}
