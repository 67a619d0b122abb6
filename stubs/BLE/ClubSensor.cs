// Stand-in for the club sensor (the real BLE device): a plain device behind BluetoothLEHardwareInterface.
// It advertises one club, accepts a connection, answers the game's requests with the PDUs that
// BLEDataParser reads ([0] command, [1] size, data from [2], big-endian), and while data is on streams
// 124-byte IMU packets (10 samples of accel xyz + gyro xyz, then the frame field, which this firmware fills
// with its mark 0x600D) at 250 samples/s
// of simulated time, read from the file the CLUB_SENSOR_FILE setting names; without a file, or after
// its end, a club at rest. Settings (read when a scan or connection starts):
//   CLUB_SENSOR_FILE     sample file: one sample a line, "ax ay az gx gy gz" as signed 16-bit counts
//                        (±4 g, ±2000 °/s full scale); commas or spaces; '#' starts a comment.
//   CLUB_SENSOR_NAME     advertised name (default TalvaTo-WE2)
//   CLUB_SENSOR_ADDRESS  address (default D4:36:39:A1:00:01)
//   CLUB_SENSOR_HAND     right | left (default right): the hand bits of the ping answer
//   CLUB_SENSOR_CLUB     club type number in the ping answer (default 1)
//   CLUB_SENSOR_DROP     N > 0 loses every Nth data packet on the air (a poor link); default 0
//   CLUB_SENSOR_OFF      1 = the sensor is switched off (not advertising, not connectable)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class ClubSensor
{
    // Requests the device understands (host → device), and what it sends back.
    public const byte CMD_PING = 1;       // → ping answer: [1, 9, serial (7 bytes)]
    public const byte CMD_BTNCONTROL = 5;
    public const byte CMD_START = 8;      // device → address accel at data on
    public const byte CMD_DATA = 9;       // [9, 3, mode] mode 0 off, 1 swing, 2 putting, 3 button; device → IMU packets
    public const byte CMD_RESPONSE = 10;  // device → [10, 3, mode] answer to a data request
    public const byte CMD_LED = 12;       // [12, 3, colour] 0 off, 1 blue, 2 red
    public const byte CMD_BATTERY = 17;   // device → [17, 4, percent, charging]

    public const int SampleRate = 250;
    public const short FirmwareMark = 0x600D;   // the current firmware's frame field
    public const int SamplesPerPacket = 10;
    public const short RestAccelZ = 8192;  // 1 g at ±4 g

    public const string ServiceUUID = "6E400001-B5A3-F393-E0A9-E50E24DCCA9E";
    public const string WriteUUID = "6E400002-B5A3-F393-E0A9-E50E24DCCA9E";
    public const string NotifyUUID = "6E400003-B5A3-F393-E0A9-E50E24DCCA9E";

    /// <summary>Colour the result LED shows (0 off, 1 blue, 2 red).</summary>
    public static int Led { get; private set; }
    /// <summary>Current data mode (0 off).</summary>
    public static int DataMode { get; private set; }
    /// <summary>Data packets sent since data on (lost ones included).</summary>
    public static int PacketsSent { get; private set; }

    static string Setting(string name, string dflt)
    {
        string v = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(v) ? dflt : v.Trim();
    }
    static string Name => Setting("CLUB_SENSOR_NAME", "TalvaTo-WE2");
    static string Address => Setting("CLUB_SENSOR_ADDRESS", "D4:36:39:A1:00:01");
    static bool Off => Setting("CLUB_SENSOR_OFF", "0") == "1";

    // ---- the air: scheduled callbacks on the simulated clock ----
    static readonly List<(float at, Action act)> s_Due = new List<(float, Action)>();
    static float s_Last;

    static ClubSensor()
    {
        Engine.FrameEnded += Tick;
        Engine.Resetting += PowerCycle;
    }

    internal static void After(float seconds, Action act)
    {
        Sync();
        s_Due.Add((Time.realtimeSinceStartup + seconds, act));
    }

    // scan
    static bool s_Scanning;
    static Action<string, string> s_Found;
    static Action<string, string, int, byte[]> s_Advert;
    static bool s_Reported;
    static float s_NextAdvert;

    // link
    static int s_Gen;                        // a disconnect cancels a connect still on its way
    static bool s_Connected;
    static Action<string> s_OnDisconnect;
    static Action<string, string, byte[]> s_Notify;

    // stream
    static float s_StreamStart;
    static int s_Drop;
    static List<short[]> s_Samples;
    static int s_Next;
    static short[] s_Rest;

    /// <summary>A clock that went back means the host started a new run: the sensor starts afresh.</summary>
    static void Sync()
    {
        float now = Time.realtimeSinceStartup;
        if (now < s_Last) PowerCycle();
        s_Last = now;
    }

    static void Tick()
    {
        Sync();
        float now = Time.realtimeSinceStartup;

        for (int i = 0; i < s_Due.Count; i++)
        {
            if (s_Due[i].at <= now + 1e-6f)
            {
                Action a = s_Due[i].act;
                s_Due.RemoveAt(i--);
                a();
            }
        }

        if (s_Scanning && !Off && now + 1e-6f >= s_NextAdvert)
        {
            s_NextAdvert = now + 0.1f;
            if (!s_Reported)
            {
                s_Reported = true;
                s_Found?.Invoke(Address, Name);
            }
            s_Advert?.Invoke(Address, Name, -50, AdvertBytes());
        }

        if (s_Connected && s_Notify != null && DataMode != 0)
        {
            int due = (int)((now - s_StreamStart) * SampleRate / SamplesPerPacket + 1e-4f);
            while (PacketsSent < due && s_Connected && DataMode != 0)
            {
                byte[] packet = NextPacket();
                PacketsSent++;
                if (s_Drop > 0 && PacketsSent % s_Drop == 0) continue;
                s_Notify(Address, NotifyUUID, packet);
            }
        }
    }

    static void PowerCycle()
    {
        s_Due.Clear();
        s_Scanning = false; s_Found = null; s_Advert = null;
        s_Connected = false; s_OnDisconnect = null; s_Notify = null; s_Gen++;
        DataMode = 0; Led = 0; PacketsSent = 0;
    }

    static byte[] AdvertBytes()
    {
        byte[] name = System.Text.Encoding.ASCII.GetBytes(Name);
        byte[] adv = new byte[name.Length + 2];
        adv[0] = (byte)(name.Length + 1);
        adv[1] = 0x09;                       // complete local name
        Array.Copy(name, 0, adv, 2, name.Length);
        return adv;
    }

    // ---- scan ----
    internal static void StartScan(Action<string, string> found, Action<string, string, int, byte[]> advert, bool rssiOnly)
    {
        Sync();
        s_Scanning = true;
        s_Found = rssiOnly ? null : found;
        s_Advert = advert;
        s_Reported = false;
        s_NextAdvert = Time.realtimeSinceStartup + 0.05f;
    }

    internal static void StopScan()
    {
        s_Scanning = false;
        s_Found = null;
        s_Advert = null;
    }

    // ---- link ----
    internal static void Connect(string address, Action<string> connected, Action<string, string> service,
        Action<string, string, string> characteristic, Action<string> disconnected)
    {
        Sync();
        if (Off || !string.Equals(address, Address, StringComparison.OrdinalIgnoreCase)) return;   // nobody answers
        int gen = s_Gen;
        After(0.2f, () =>
        {
            if (Off || gen != s_Gen) return;
            s_Connected = true;
            s_OnDisconnect = disconnected;
            connected?.Invoke(address);
            service?.Invoke(address, ServiceUUID);
            characteristic?.Invoke(address, ServiceUUID, WriteUUID);
            characteristic?.Invoke(address, ServiceUUID, NotifyUUID);
        });
    }

    internal static void Disconnect(string address, Action<string> done)
    {
        Sync();
        s_Gen++;
        bool was = s_Connected;
        Action<string> onDisc = s_OnDisconnect;
        s_Connected = false; s_Notify = null; s_OnDisconnect = null; DataMode = 0;
        After(0.05f, () =>
        {
            done?.Invoke(address);
            if (was) onDisc?.Invoke(address);
        });
    }

    internal static void Subscribe(string address, string service, string characteristic,
        Action<string, string> subscribed, Action<string, string, byte[]> notify)
    {
        if (!s_Connected || !string.Equals(address, Address, StringComparison.OrdinalIgnoreCase)) return;
        After(0.05f, () =>
        {
            if (!s_Connected) return;
            s_Notify = notify;
            subscribed?.Invoke(address, characteristic);
            Send(new byte[] { CMD_BATTERY, 4, 87, 0 });
        });
    }

    internal static void Unsubscribe(string address, Action<string> done)
    {
        s_Notify = null;
        DataMode = 0;
        After(0.02f, () => done?.Invoke(address));
    }

    static void Send(byte[] pdu)
    {
        if (s_Connected) s_Notify?.Invoke(Address, NotifyUUID, pdu);
    }

    internal static void Write(string address, string characteristic, byte[] pdu, Action<string> written)
    {
        Sync();
        if (!s_Connected || pdu.Length < 1) return;
        if (written != null) After(0.01f, () => written(characteristic));
        byte mode = pdu.Length > 2 ? pdu[2] : (byte)0;
        switch (pdu[0])
        {
            case CMD_PING:
                After(0.02f, () => Send(PingAnswer()));
                break;
            case CMD_DATA:
                After(0.02f, () =>
                {
                    if (!s_Connected) return;
                    if (mode != 0 && DataMode == 0) StartStream();
                    DataMode = mode;
                    Send(new byte[] { CMD_RESPONSE, 3, mode });
                    if (mode != 0)
                    {
                        short[] first = Peek();
                        Send(new byte[] { CMD_START, 8, Hi(first[0]), Lo(first[0]), Hi(first[1]), Lo(first[1]), Hi(first[2]), Lo(first[2]) });
                    }
                });
                break;
            case CMD_LED:
                Led = mode;
                break;
        }
    }

    static byte[] PingAnswer()
    {
        int hand = Setting("CLUB_SENSOR_HAND", "right").Equals("left", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        int club = int.TryParse(Setting("CLUB_SENSOR_CLUB", "1"), out int c) ? c : 1;
        string[] octets = Address.Split(':');
        byte o5 = octets.Length > 5 ? byte.Parse(octets[5], NumberStyles.HexNumber) : (byte)0;
        byte o4 = octets.Length > 4 ? byte.Parse(octets[4], NumberStyles.HexNumber) : (byte)0;
        // serial: [0] firmware marker (0xD5 = current firmware), [1] club type, [2] hand<<6 | shaft<<4, [3..6] unit id
        return new byte[] { CMD_PING, 9, 0xD5, (byte)club, (byte)(hand << 6 | 1 << 4), 0x20, 0x24, o4, o5 };
    }

    // ---- stream ----
    static void StartStream()
    {
        s_StreamStart = Time.realtimeSinceStartup;
        PacketsSent = 0;
        s_Drop = int.TryParse(Setting("CLUB_SENSOR_DROP", "0"), out int d) ? d : 0;
        s_Samples = LoadSamples(Setting("CLUB_SENSOR_FILE", ""));
        s_Next = 0;
        s_Rest = new short[] { 0, 0, RestAccelZ, 0, 0, 0 };
    }

    static List<short[]> LoadSamples(string path)
    {
        var list = new List<short[]>();
        if (string.IsNullOrEmpty(path)) return list;
        foreach (string line in File.ReadAllLines(path))
        {
            string l = line;
            int hash = l.IndexOf('#');
            if (hash >= 0) l = l.Substring(0, hash);
            string[] parts = l.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 6) continue;
            var s = new short[6];
            for (int i = 0; i < 6; i++) s[i] = short.Parse(parts[i], CultureInfo.InvariantCulture);
            list.Add(s);
        }
        return list;
    }

    static short[] Peek() => s_Next < s_Samples.Count ? s_Samples[s_Next] : s_Rest;

    static short[] NextSample()
    {
        if (s_Next < s_Samples.Count)
        {
            short[] s = s_Samples[s_Next++];
            // after the file: the club held still where it ended
            s_Rest = new short[] { s[0], s[1], s[2], 0, 0, 0 };
            return s;
        }
        return s_Rest;
    }

    static byte[] NextPacket()
    {
        byte[] p = new byte[2 + SamplesPerPacket * 12 + 2];
        p[0] = CMD_DATA;
        p[1] = (byte)p.Length;
        for (int f = 0; f < SamplesPerPacket; f++)
        {
            short[] s = NextSample();
            for (int k = 0; k < 6; k++)
            {
                p[2 + f * 12 + k * 2] = Hi(s[k]);
                p[3 + f * 12 + k * 2] = Lo(s[k]);
            }
        }
        p[p.Length - 2] = Hi(FirmwareMark);
        p[p.Length - 1] = Lo(FirmwareMark);
        return p;
    }

    static byte Hi(short v) => (byte)((v >> 8) & 0xFF);
    static byte Lo(short v) => (byte)(v & 0xFF);
}
