// Stand-in for Photon's transport library (ExitGames.Client.Photon): Hashtable, EventData, SendOptions and the
// peer settings the game reads. Plain: nothing goes over a network (see Realtime.cs).
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }

        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in this) parts.Add("(" + kv.Key?.GetType().Name + ")" + kv.Key + "=(" + kv.Value?.GetType().Name + ")" + kv.Value);
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    public enum DeliveryMode { Unreliable, Reliable, UnreliableUnsequenced, ReliableUnsequenced }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
        public DeliveryMode DeliveryMode;
        public bool Encrypt;
        public byte Channel;
        public bool Reliability
        {
            get => DeliveryMode == DeliveryMode.Reliable;
            set => DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable;
        }
    }

    public class EventData
    {
        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public object CustomData { get; set; }
        public int Sender { get; set; }
        public object this[byte key] { get => Parameters.TryGetValue(key, out object v) ? v : null; set => Parameters[key] = value; }
        public override string ToString() => "Event " + Code + ".";
    }

    public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }

    public class PhotonPeer
    {
        public int DisconnectTimeout { get; set; } = 10000;
        public int SentCountAllowance { get; set; } = 7;
        public int TimePingInterval { get; set; } = 1000;
        /// <summary>
        /// Always 0 in this stub; Photon's PhotonPeer reports the measured round-trip time in
        /// milliseconds.
        /// </summary>
        public int RoundTripTime => 0;
        public ConnectionProtocol TransportProtocol { get; set; } = ConnectionProtocol.Udp;
    }
}
