// Stand-in for ProSim-AR's SDK (ProSimSDK.dll), which can't be had here: only the members PrilaNor calls.
// It speaks plain HTTP to the ProSim737 stand-in (stubs/ProSim737) at the address given to Connect, port 8080:
// it polls the values of the registered data refs and the AI traffic, raises the change events, and sends writes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProSimSDK
{
    public enum DataRefStateEnum
    {
        OK,
    }

    public class DataRefNotReady : Exception
    {
        public DataRefNotReady(string name) : base($"Data ref {name} has no value yet.") { }
    }

    public class DataRefDescription
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string DataType { get; set; }
        public string DataUnit { get; set; }
        public bool CanRead { get; set; }
        public bool CanWrite { get; set; }
    }

    public class MainDatabaseInfo
    {
        public bool IsAvailable { get; set; }
        public string Version { get; set; }
        public DateTime Timestamp { get; set; }
        public string SimulatorName { get; set; }
        public string SimulatorPath { get; set; }
    }

    public class AiTrafficObject
    {
        public string AircraftId { get; set; }
    }

    /// <summary>The value written to "aircraft.reposition".</summary>
    public class RepositionData
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double HeadingMagnetic { get; set; }
        public double Pitch { get; set; }
        public double Bank { get; set; }
        public double Ias { get; set; }
        public bool OnGround { get; set; }
    }

    public class ProSimConnect : IDisposable
    {
        public const int Port = 8080;
        private const int PollIntervalMs = 100;

        public delegate void aiTrafficAddedDelegate(AiTrafficObject aiTrafficObject);
        public delegate void aiTrafficRemovedDelegate(uint aircraftId);

        public event Action onConnect;
        public event Action onDisconnect;
        public event Action onDataRefsUpdated;
        public event aiTrafficAddedDelegate onAiTrafficAdded;
        public event aiTrafficRemovedDelegate onAiTrafficRemoved;

        private readonly List<DataRef> _registered = new List<DataRef>();
        private readonly Dictionary<string, AiTrafficObject> _traffic = new Dictionary<string, AiTrafficObject>();
        private string _host;
        private Thread _poller;
        private volatile bool _polling;

        public bool isConnected { get; private set; }

        /// <summary>Connects to ProSim737 at the address; throws when nothing answers there.</summary>
        public void Connect(string ipAddress, bool synchronous)
        {
            if (isConnected) return;
            _host = ipAddress;
            Get("/api/database");
            isConnected = true;
            _polling = true;
            _traffic.Clear();
            // A new connection reports every registered value afresh.
            lock (_registered)
                foreach (var dataRef in _registered) dataRef.HasValue = false;
            _poller = new Thread(Poll) { IsBackground = true, Name = "ProSimConnect" };
            _poller.Start();
            Raise(onConnect);
        }

        public object ReadDataRef(string name) => ToValue(JToken.Parse(Get("/api/value?name=" + Uri.EscapeDataString(name))));

        public List<DataRefDescription> getDataRefDescriptions() =>
            JsonConvert.DeserializeObject<List<DataRefDescription>>(Get("/api/datarefs"));

        public MainDatabaseInfo GetMainDatabaseInfo() => JsonConvert.DeserializeObject<MainDatabaseInfo>(Get("/api/database"));

        /// <summary>The FMS as ProSim stores it.</summary>
        public string storeFMS() => Get("/api/fms");

        /// <summary>Closes the connection; it may be connected again.</summary>
        public void Dispose()
        {
            _polling = false;
            isConnected = false;
            if (_poller != null && _poller != Thread.CurrentThread)
                _poller.Join();
        }

        internal void Register(DataRef dataRef)
        {
            lock (_registered)
                if (!_registered.Contains(dataRef)) _registered.Add(dataRef);
        }

        internal void Unregister(DataRef dataRef)
        {
            lock (_registered)
                _registered.Remove(dataRef);
        }

        internal void Write(string name, object value) =>
            Send("POST", "/api/value?name=" + Uri.EscapeDataString(name), JsonConvert.SerializeObject(value));

        private string Get(string path) => Send("GET", path, "");

        /// <summary>One HTTP/1.0 exchange over a blocking socket (no thread pool work, whoever calls).</summary>
        private string Send(string method, string path, string body)
        {
            using var client = new TcpClient(_host, Port) { ReceiveTimeout = 5000, SendTimeout = 5000 };
            using var stream = client.GetStream();
            var content = Encoding.UTF8.GetBytes(body);
            var head = Encoding.ASCII.GetBytes($"{method} {path} HTTP/1.0\r\nHost: {_host}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
            var response = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            var headerEnd = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0)
                throw new IOException($"ProSim closed the connection without answering {method} {path}");
            var text = response.Substring(headerEnd + 4);
            var status = int.Parse(response.Split(' ')[1]);
            if (status >= 400)
                throw new InvalidOperationException($"ProSim answered {status} to {method} {path}: {text}");
            return text;
        }

        private void Poll()
        {
            while (_polling)
            {
                try
                {
                    var values = JObject.Parse(Get("/api/values"));
                    var traffic = JsonConvert.DeserializeObject<List<AiTrafficObject>>(Get("/api/traffic"));
                    if (!_polling) return;

                    DataRef[] registered;
                    lock (_registered) registered = _registered.ToArray();
                    var changed = registered.Where(d => values.TryGetValue(d.name, out var v) && d.Receive(ToValue(v))).ToList();
                    foreach (var dataRef in changed)
                        Raise(dataRef.RaiseDataChange);
                    if (changed.Count > 0)
                        Raise(onDataRefsUpdated);

                    UpdateTraffic(traffic);
                }
                catch (Exception) when (_polling)
                {
                    _polling = false;
                    isConnected = false;
                    Raise(onDisconnect);
                    return;
                }
                Thread.Sleep(PollIntervalMs);
            }
        }

        private void UpdateTraffic(List<AiTrafficObject> traffic)
        {
            var current = traffic.ToDictionary(t => t.AircraftId);
            foreach (var added in current.Keys.Except(_traffic.Keys).ToList())
            {
                _traffic[added] = current[added];
                Raise(() => onAiTrafficAdded?.Invoke(current[added]));
            }
            foreach (var removed in _traffic.Keys.Except(current.Keys).ToList())
            {
                _traffic.Remove(removed);
                if (uint.TryParse(removed, out var id))
                    Raise(() => onAiTrafficRemoved?.Invoke(id));
            }
        }

        /// <summary>Calls an event's handlers; their faults are theirs, not the connection's.</summary>
        private static void Raise(Action handlers)
        {
            try { handlers?.Invoke(); }
            catch (Exception ex) { Console.Error.WriteLine($"ProSimSDK: an event handler failed: {ex}"); }
        }

        private static object ToValue(JToken token) => token is JValue value ? value.Value : token.ToString(Formatting.None);
    }

    public class DataRef : IDisposable
    {
        private readonly ProSimConnect _connection;
        private readonly int _interval;
        private object _value;
        private DateTime _lastCheck = DateTime.MinValue;

        public event Action<DataRef> onDataChange;

        public string name { get; }
        public bool registered { get; private set; }
        /// <summary>OK: until a value has come, reading it throws DataRefNotReady.</summary>
        public DataRefStateEnum DataRefState => DataRefStateEnum.OK;

        internal bool HasValue { get; set; }

        public DataRef(string name, int interval, ProSimConnect connection, bool register = true)
        {
            this.name = name;
            _interval = interval;
            _connection = connection;
            if (register) Register();
        }

        /// <summary>The latest value reported; setting it writes it to ProSim.</summary>
        public object value
        {
            get => HasValue ? _value : throw new DataRefNotReady(name);
            set => _connection.Write(name, value);
        }

        public void Register()
        {
            _connection.Register(this);
            registered = true;
        }

        /// <summary>Takes a polled value at most once per interval; true when it changed.</summary>
        internal bool Receive(object newValue)
        {
            var now = DateTime.UtcNow;
            if (HasValue && (now - _lastCheck).TotalMilliseconds < _interval) return false;
            _lastCheck = now;
            if (HasValue && Equals(newValue, _value)) return false;
            _value = newValue;
            HasValue = true;
            return true;
        }

        internal void RaiseDataChange() => onDataChange?.Invoke(this);

        public void Dispose()
        {
            _connection.Unregister(this);
            registered = false;
        }
    }

    public class DataRef<T> : DataRef
    {
        public DataRef(string name, int interval, ProSimConnect connection, bool register = true)
            : base(name, interval, connection, register) { }

        public new T value
        {
            set => base.value = value;
        }
    }
}
