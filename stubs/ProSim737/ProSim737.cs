// Stand-in for ProSim737 (the cockpit host program, which can't be had here). It holds the data refs of
// datarefs.json and serves them over HTTP on port 8080 of the given address:
//   GET /sdk                         an HTML table of the data refs, as ProSim's own SDK page
//   GET /api/datarefs, /api/values, /api/value?name=, /api/database, /api/fms, /api/traffic
//                                    what the ProSimSDK stand-in (stubs/ProSimSDK) reads
//   POST /api/value?name=            a write from the SDK (writable data refs only; JSON body)
//   POST /set?name=N&value=V         a person or a test sets any data ref (V as JSON, else as text; or the body as text);
//   POST /set                        with a JSON object body {"name": value, ...} sets several
//   POST /traffic?id=N, DELETE /traffic?id=N    adds or removes an AI aircraft
//   POST /reset                      reloads datarefs.json and clears the traffic
// Writing "aircraft.reposition" moves the aircraft, as ProSim does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProSim737
{
    public class DataRefEntry
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Unit { get; set; }
        public bool Writable { get; set; }
        public JToken Value { get; set; }
    }

    public class ProSim737StandIn
    {
        public const int Port = 8080;

        private readonly string _dataFile;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private Dictionary<string, DataRefEntry> _dataRefs;
        private JObject _database;
        private readonly List<string> _traffic = new List<string>();

        private ProSim737StandIn(string ipAddress, string dataFile)
        {
            _dataFile = dataFile;
            _listener.Prefixes.Add($"http://{ipAddress}:{Port}/");
            Reset();
        }

        public static void Main(string[] args)
        {
            var ipAddress = args.Length > 0 ? args[0] : "127.0.0.1";
            var standIn = new ProSim737StandIn(ipAddress, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datarefs.json"));
            standIn.Start();
            Console.WriteLine($"ProSim737 stand-in listening on http://{ipAddress}:{Port}/ (Ctrl+C ends it)");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try { Handle(await _listener.GetContextAsync()); }
                    catch (Exception) { }
                }
            });
        }

        private void Reset()
        {
            var data = JObject.Parse(File.ReadAllText(_dataFile));
            lock (_lock)
            {
                _database = (JObject)data["database"];
                _dataRefs = data["dataRefs"].ToObject<List<DataRefEntry>>().ToDictionary(d => d.Name);
                _traffic.Clear();
            }
        }

        /// <summary>Sets a data ref's value, writable or not, as ProSim itself does.</summary>
        private void Set(string name, JToken value)
        {
            lock (_lock)
            {
                _dataRefs[name].Value = value;
                if (name == "aircraft.reposition" && value is JObject position)
                {
                    _dataRefs["aircraft.latitude"].Value = position["Latitude"];
                    _dataRefs["aircraft.longitude"].Value = position["Longitude"];
                    _dataRefs["aircraft.altitude"].Value = position["Altitude"];
                    _dataRefs["aircraft.heading.magnetic"].Value = position["HeadingMagnetic"];
                    _dataRefs["aircraft.speed.ias"].Value = position["Ias"];
                    _dataRefs["aircraft.ground"].Value = position["OnGround"];
                }
            }
        }

        /// <summary>Sets several data refs at once.</summary>
        private void Set(JObject values)
        {
            lock (_lock)
                foreach (var property in values.Properties()) Set(property.Name, property.Value);
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var name = request.QueryString["name"];
            var id = request.QueryString["id"];
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            int status = 200;
            object answer;
            try
            {
                lock (_lock)
                {
                    switch ($"{request.HttpMethod} {request.Url.AbsolutePath}")
                    {
                        case "GET /sdk":
                            Send(context, 200, SdkPage(), "text/html");
                            return;
                        case "GET /api/datarefs":
                            answer = _dataRefs.Values.Select(d => new { d.Name, d.Description, DataType = d.Type, DataUnit = d.Unit, CanRead = true, CanWrite = d.Writable });
                            break;
                        case "GET /api/values":
                            answer = new JObject(_dataRefs.Values.Select(d => new JProperty(d.Name, d.Value)));
                            break;
                        case "GET /api/value":
                            answer = Known(name) ? _dataRefs[name].Value : null;
                            status = Known(name) ? 200 : 404;
                            break;
                        case "POST /api/value":
                            status = !Known(name) ? 404 : !_dataRefs[name].Writable ? 403 : 200;
                            if (status == 200) Set(name, JToken.Parse(body));
                            answer = new { name, status };
                            break;
                        case "GET /api/database":
                            answer = _database;
                            break;
                        case "GET /api/fms":
                            Send(context, 200, (string)_dataRefs["aircraft.fms.flightPlanXml"].Value, "text/plain");
                            return;
                        case "GET /api/traffic":
                            answer = _traffic.Select(t => new { AircraftId = t });
                            break;
                        case "POST /set":
                            var values = name != null
                                ? new JObject(new JProperty(name, request.QueryString["value"] is string text ? Parse(text) : (JToken)body))
                                : JObject.Parse(body);
                            status = values.Properties().All(p => Known(p.Name)) ? 200 : 404;
                            if (status == 200) Set(values);
                            answer = values;
                            break;
                        case "POST /traffic":
                            if (!_traffic.Contains(id)) _traffic.Add(id);
                            answer = _traffic;
                            break;
                        case "DELETE /traffic":
                            _traffic.Remove(id);
                            answer = _traffic;
                            break;
                        case "POST /reset":
                            Reset();
                            answer = new { reset = true };
                            break;
                        default:
                            status = 404;
                            answer = new { error = "Not found" };
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                status = 400;
                answer = new { error = ex.Message };
            }
            Send(context, status, JsonConvert.SerializeObject(answer), "application/json");
        }

        private bool Known(string name) => name != null && _dataRefs.ContainsKey(name);

        /// <summary>A value given on the command line: JSON where it parses, else text.</summary>
        private static JToken Parse(string text)
        {
            try { return JToken.Parse(text); }
            catch (JsonReaderException) { return text; }
        }

        private string SdkPage()
        {
            var rows = _dataRefs.Values.Select(d =>
            {
                var value = d.Value?.Type == JTokenType.String ? (string)d.Value : d.Value?.ToString(Formatting.None);
                return $"<tr><td>{d.Name}</td><td>{(d.Writable ? "Yes" : "No")}</td><td>{WebUtility.HtmlEncode(d.Unit)}</td>" +
                       $"<td>{WebUtility.HtmlEncode(value)}</td><td>0</td><td>{(d.Type == "System.String" ? value?.Length.ToString() : "")}</td></tr>";
            });
            return "<html><head><title>ProSim737 SDK</title></head><body><table>" +
                   "<tr><th>Name</th><th>Writable</th><th>Unit</th><th>Value</th><th>Array index</th><th>String length</th></tr>" +
                   string.Join("\n", rows) + "</table></body></html>";
        }

        private static void Send(HttpListenerContext context, int status, string text, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
