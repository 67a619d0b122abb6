/*
 * Holds a thread-locked queue of float arrays that an outside source fills through
 * PushDataFromExternal and consumers drain with GetQuar, plus flags that report whether such a
 * stream is running. Update runs a ten-second timer that clears the receive flag, so the stream
 * counts as live only while pushes keep setting it again. NewPing decodes a ping packet into
 * status, a hex serial string, club type, a firmware flag and hand and shaft bit fields, and sets
 * pingCheck once a full block has been read.
 */
using System ;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation ;

using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class AsyncServer : MonoBehaviour
{
    public int count = 0;
    public byte clubType;
    public byte hand;
    public byte sharft;
    public string clubSSN;
    public bool pingCheck = false;     //클라이언트정보를가져왔는지!
    public bool isListening = false;

    public int firmware = 2;

    [SerializeField]
    private bool _dataReceiveing = false;

    // dataReceiveing 은 이 값과 AND 로 묶인다.
    private bool _dataReceiveStart = false;
    private bool isreceiving = false;
    private int buttonDown = 0;

    private string broadcastIp = null;
    private Thread UDPThread = null;
    private Thread acceptThread;
    private Thread receiveThread;
    private Thread sendThread;
    private static bool disabling = false;

    private float temptime = 0f;
    private float intteruptInterval;
    public int interruptCount = 0;

    public bool ReceiveSuccess = false;
    public bool sendEnd = false;

    public uint packetSize;
    public uint cmd;
    public uint status;
    public uint extra;

    public uint crc;
    public uint end;

    private StringBuilder debugLog = new StringBuilder();

    private object drMutex = new object() ;

    private Queue<float[]> quars = new Queue<float[]>();

    [SerializeField]
    private int queueCount;
    public int betteryQuantity = 100;
    public bool pushedKey;

    public string debugstring = "null";

    private bool notget;
    private bool clearedQuar;
    private bool _isDisconnecting = true;

    public bool isDisconnecting
    {
        get { return _isDisconnecting; }
    }
    public bool dataReceiveing
    {
        get
        {
            // Returns true only when PushDataFromExternal has started a stream and Update's
            // timeout has not cleared the receive flag since the last push.
            lock (drMutex)
            {
                if (!_dataReceiveStart) return false;
                return _dataReceiveing;
            }
        }
    }

    private void OnEnable()
    {
    }
    private void OnDisable()
    {
        disabling = true;
    }
    private void Update()
    {
        // Once more than 10 seconds build up, the receive flag is cleared on every frame. The
        // timer restarts only on a frame where the stream is started and the flag is already
        // false, so after a clear the next frame restarts the count at 0.
        temptime += Time.deltaTime;
        if (10f < temptime)
        {
            if (_dataReceiveStart && !_dataReceiveing)
            {
                temptime = 0f;
            }
            _dataReceiveing = false;
        }
    }
    public void ResetButtonDown()
    {
        buttonDown = 0;
    }

    #region 외부 직결 데이터 모드
    /// <summary>
    /// The array is enqueued by reference under the queue lock. The three flags are set after the
    /// lock is released, which marks the stream as started and currently receiving.
    /// </summary>
    public void PushDataFromExternal( float[] data )
    {
        lock(quars)
        {
            quars.Enqueue(data);
        }
        _isDisconnecting = false;
        _dataReceiveStart = true;
        _dataReceiveing = true;
    }
    /// <summary>
    /// Only the flags are reset here, so arrays already queued can still be read through GetQuar
    /// until ClearQuar empties them.
    /// </summary>
    public void ExternalDataDisconnect()
    {
        _isDisconnecting = true;
        _dataReceiveStart = false;
        _dataReceiveing = false;
    }
    #endregion
    #region quars push/pop
    /// <summary>
    /// Takes items in arrival order and returns null instead of throwing when the queue is empty,
    /// so callers must check for null.
    /// </summary>
    public float[] GetQuar()
    {
        lock(quars)
        {
            if (quars.Count > 0 )
            {
                return quars.Dequeue();
            }
            return null;
        }             
    }
    public void ClearQuar()
    {
        lock(quars)
        {
            if (quars.Count > 0 )
            {
                quars.Clear();
            }
            // The count is always 0 after the clear and is copied into the serialized field so it
            // can be viewed in the inspector.
            queueCount = quars.Count;
            clearedQuar = true;
        }
    }
    #endregion

    public void NewPing(byte[] data, int length)
    {
        // Converts the whole array to hex, even bytes past length. debugLog is emptied before each
        // message, so it only ever holds the most recent line.
        string s = BitConverter.ToString(data);
        debugLog.Remove( 0 , debugLog.Length );
        debugLog.Append("Ping(Encoding.Default)  : ");
        debugLog.Append(s);

        // Reads data[2] only when length exceeds 2; status is the
        // first byte of the payload that follows two header bytes.
        if (2 < length)
        {
            status = data[2];
        }
        // Requiring length above 8 keeps indices 2 through 8 readable for the seven-byte copy, so
        // subpayload[0] is the same byte as status.
        if (8 < length)
        {
            byte[] subpayload = new byte[7];
            Array.Copy(data, 2, subpayload, 0, 7);
            // BitConverter gives hyphen-separated hex pairs, so the seven bytes become a
            // 20-character serial string.
            string ssn = BitConverter.ToString(subpayload);
            clubSSN = ssn;
            debugLog.Remove(0, debugLog.Length);
            debugLog.Append("unitID(Encoding.Default)  : ");
            debugLog.Append(ssn);

            debugLog.Remove(0, debugLog.Length);
            debugLog.Append("Club Type  : ");
            debugLog.Append(subpayload[1]);

            clubType = subpayload[1];
            // Any first payload byte other than 212 sets firmware to 1, which replaces the default
            // of 2.
            if(subpayload[0] == 212)
            {
                firmware = 0;
            }
            else
            {
                firmware = 1;
            }

            debugLog.Remove(0, debugLog.Length);
            debugLog.Append("flagByte  : ");
            debugLog.Append(subpayload[2]);

            // 방향 바이트: 상위 2비트=잡은 손, 그다음 2비트=샤프트.
            byte flagByte = subpayload[2];
            hand = flagByte;
            // The byte shift keeps the top two bits. For example, a flag byte of 176 (binary
            // 10110000) gives hand 2.
            hand >>= 6;
            sharft = flagByte;
            // The compound shift truncates back to a byte, which drops the top two bits. Shifting
            // right by 6 then keeps bits 5 and 4, so 176 becomes 192 and then sharft 3.
            sharft <<= 2;
            sharft >>= 6;


            debugLog.Remove(0, debugLog.Length);
            debugLog.Append("hand  : ");
            debugLog.Append(hand);
            debugLog.Append(",sharft  : ");
            debugLog.Append(sharft);

            // pingCheck is set only when the full block is parsed. A short packet updates status
            // alone and leaves it unchanged.
            pingCheck = true;
        }

    }
};
