/*
 * Tracks the AI aircraft reported by the ProSim connection and sends the current set to WebSocket
 * clients on a fixed period while the simulator is connected. Each connect event attaches the add
 * and remove handlers, marks the service ready and starts the timer. Each disconnect detaches the
 * handlers, marks it not ready and stops the timer. Aircraft are held in a concurrent map keyed by
 * aircraft id, because the simulator callbacks and the timer callback can touch it at the same
 * time.
 */
using ProSimSDK;
using PrilaNor.Helper;
using PrilaNor.Navigraph;
using PrilaNor.Prosim;
using PrilaNor.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNor.Traffic
{
    public class TrafficService : IDisposable
    {
        /// <summary>
        /// Emits false from construction until the first connect, so subscribers never see ready
        /// before handlers are attached.
        /// </summary>
        public readonly BehaviorEvent<bool> OnReady = new BehaviorEvent<bool>();

        private readonly WebSocketManager _webSocket;
        private readonly NavigraphService _navigraphService;
        private readonly ProsimService _prosim;

        private System.Threading.Timer _timer;
        private readonly int _broadcastDelay;
        /// <summary>
        /// Keyed by the AircraftId string, while the remove event supplies a uint, so removal has
        /// to scan and parse keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, AiTrafficObject> _aiTraffic = new ConcurrentDictionary<string, AiTrafficObject>();
        /// <summary>
        /// Keeps broadcasts one at a time if a send takes longer than the timer period and
        /// callbacks overlap.
        /// </summary>
        private object _broadcastLock = new object();

        public TrafficService(
            ProsimService prosimService,
            WebSocketManager webSocket,
            NavigraphService navigraphService,
            int broadcastDelay = 2000)
        {

            OnReady.Emit(false);
            _broadcastDelay = broadcastDelay;
            _webSocket = webSocket;
            _navigraphService = navigraphService;
            _prosim = prosimService;

            _prosim.Connected.Subscribe(OnConnected);
        }

        private void OnConnected(object sender, SimulatorConnectionEvent e)
        {
            if (e.Connected)
            {
                _prosim.Connection.onAiTrafficAdded += new ProSimConnect.aiTrafficAddedDelegate(OnAiTrafficAdded);
                _prosim.Connection.onAiTrafficRemoved += new ProSimConnect.aiTrafficRemovedDelegate(OnAiTrafficRemoved);
                OnReady.Emit(true);
                StartBroadcast();
            }
            else
            {
                // Removing a newly built delegate still detaches the handler, because delegates
                // compare equal by target and method.
                _prosim.Connection.onAiTrafficAdded -= new ProSimConnect.aiTrafficAddedDelegate(OnAiTrafficAdded);
                _prosim.Connection.onAiTrafficRemoved -= new ProSimConnect.aiTrafficRemovedDelegate(OnAiTrafficRemoved);
                OnReady.Emit(false);
                StopBroadcast();
            }
        }

        private void StopBroadcast()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        private void StartBroadcast()
        {
            // A due time of 0 sends the first broadcast at once, then one every _broadcastDelay ms
            // (2000 by default).
            _timer = new System.Threading.Timer(_ =>
            {
                if (_aiTraffic != null)
                {
                    lock (this._broadcastLock)
                    {
                        // ToList copies the values, so later adds and removes do not change a
                        // payload already handed to Broadcast.
                        _webSocket.Broadcast(new WebSockMessage { Topic = "traffic", Payload = _aiTraffic.Values.ToList() });
                    }
                }
            }, null, 0, _broadcastDelay);
        }

        private void OnAiTrafficAdded(AiTrafficObject aiTrafficObject)
        {
            // TryAdd keeps the first object for an id; a repeated add for the same id is ignored.
            if (_aiTraffic.TryAdd(aiTrafficObject.AircraftId, aiTrafficObject))
            {
            }
        }

        private void OnAiTrafficRemoved(uint id)
        {
            string key = null;
            foreach (var kvp in _aiTraffic)
            {
                // A key "42" matches id 42. Keys that do not parse as uint can never be removed
                // here.
                if (uint.TryParse(kvp.Key, out uint nId) && nId == id)
                {
                    key = kvp.Key;
                    break;
                }
            }

            if (key != null && _aiTraffic.TryRemove(key, out var removedObject))
            {
            }
        }

        public void Dispose()
        {
            OnReady.Emit(false);
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            _prosim.Connected.Unsubscribe(OnConnected);
            _prosim.Connection.onAiTrafficAdded -= new ProSimConnect.aiTrafficAddedDelegate(OnAiTrafficAdded);
            _prosim.Connection.onAiTrafficRemoved -= new ProSimConnect.aiTrafficRemovedDelegate(OnAiTrafficRemoved);
            _aiTraffic.Clear();
        }

        public IReadOnlyCollection<AiTrafficObject> GetTrackedAiTraffic()
        {
            // ConcurrentDictionary.Values returns a copied ReadOnlyCollection, which makes the
            // cast valid and gives callers a snapshot.
            return (IReadOnlyCollection<AiTrafficObject>)_aiTraffic.Values;
        }
    }
}
