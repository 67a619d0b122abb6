/*
 * Decodes binary packets from a BLE sensor, whose first byte selects the command, and turns them
 * into events and queued sample arrays. Parse is the single entry point: it drops packets shorter
 * than 2 bytes, gates each command on the receiveOn or dataEnable flags, and routes IMU data to
 * one of three layouts chosen by length. Each IMU sample becomes an 11-element short array pushed,
 * under a lock, onto a queue supplied by the owner, so another thread can drain it. Frame counters
 * and the last accel/gyro values are parser state that changes as packets arrive and is cleared by
 * ResetFrameCounters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 바이너리 PDU 패킷 파싱 전담 클래스.
///
/// PDU 구조:
///   [0]    = Command
///   [1~2]  = PDUSize
///   [Rest] = Data
///
/// 지원 커맨드:
///   CMD_DATA(9)      → IMU 데이터 → ParseDataPacket
///   CMD_INTERRUPT(19) → 스윙 시작 → ParseInterrupt
///   CMD_BATTERY(17)  → 배터리 → ParseBattery
///   CMD_SAVEPOWER(7) → 절전 요청 → OnSavePowerRequested
///   CMD_START(8)     → 주소 수신 (시작시)
///   CMD_ADRESS(11)   → 주소 재수신
///   CMD_BTNCONTROL(5) → 버튼
///   CMD_RESPONSE(10)  → 응답
///
/// 파싱 결과는 이벤트로 발행하며 직접 BLEManager에 의존하지 않음.
/// </summary>
public class BLEDataParser
{
    // ============================================================
    // 커맨드
    // ============================================================
    public const byte CMD_PING = 1;
    /// <summary>
    /// Command byte values compared against bytes[0] in Parse; CMD_PING has no case there, so a
    /// ping packet, like any unknown command, is ignored.
    /// </summary>
    public const byte CMD_BTNCONTROL = 5;
    public const byte CMD_SAVEPOWER = 7;
    public const byte CMD_START = 8;
    public const byte CMD_DATA = 9;
    public const byte CMD_RESPONSE = 10;
    public const byte CMD_ADRESS = 11;
    public const byte CMD_BATTERY = 17;
    public const byte CMD_INTERRUPT = 19;

    // ============================================================
    // 이벤트
    // ============================================================

    /// <summary>CMD_SAVEPOWER 수신 → BLEManager에서 절전 모드 처리</summary>
    public event Action OnSavePowerRequested;

    /// <summary>버튼 눌림 (keyNumber)</summary>
    public event Action<int> OnButtonPressed;

    /// <summary>FW 응답 수신 (keyNumber)</summary>
    public event Action<int> OnResponseReceived;

    /// <summary>CMD_START 주소 수신 (m_Obj.x, m_Obj.y, m_Obj.z)</summary>
    public event Action<short, short, short> OnAddressReceived;

    /// <summary>CMD_ADRESS 주소 재수신</summary>
    public event Action<short, short, short> OnAddressSet;

    /// <summary>인터럽트 수신 (이벤트 발행만, 실제 처리는 BLEManager의 IntrAction)</summary>
    public event Action OnInterruptReceived;

    /// <summary>배터리 업데이트</summary>
    public event Action<int, int> OnBatteryReceived;

    /// <summary>센서 포화 감지 → BLEManager에서 동적 범위 조정</summary>
    public event Action<bool, bool> OnSaturationDetected;

    // ============================================================
    // 프레임 카운터
    // ============================================================
    public short CurrentFrame { get; private set; }
    /// <summary>
    /// Frame number of the previous data packet; UpdateFrameCounter compares each new frame against
    /// it to count gaps.
    /// </summary>
    public short PreviousFrame { get; private set; }
    /// <summary>
    /// Total number of frame numbers skipped between consecutive data packets, accumulated only
    /// while frame checking is on.
    /// </summary>
    public int IntervalCount { get; private set; }
    /// <summary>
    /// Number of samples queued from CMD_DATA packets while frame checking is on: a 124-byte packet
    /// adds 10, a 64-byte packet 5, a 20-byte packet 1.
    /// </summary>
    public int FrameCount { get; private set; }
    /// <summary>
    /// Becomes true with the first sample counted under frame checking and stays true until
    /// ResetFrameCounters.
    /// </summary>
    public bool FrameCheckStarted { get; private set; }
    /// <summary>
    /// Gate for gap and sample counting; it is set only through SetConnectionFrameCheck and
    /// ResetFrameCounters leaves it unchanged.
    /// </summary>
    private bool _connectionFrameCheck;

    // ============================================================
    // 마지막 센서 값 (KEY_ZERO 대응)
    // ============================================================
    public Vector3 LastAccel { get; private set; }
    /// <summary>
    /// LastAccel and LastGyro hold the raw short values of the newest checked data sample as
    /// floats; they are zeroed when data or an interrupt arrives while receiveOn is false.
    /// </summary>
    public Vector3 LastGyro { get; private set; }

    // ============================================================
    // 스레드 안전 데이터 큐 (BLEManager에서 주입)
    // ============================================================
    private readonly Queue<short[]> _dataQueue;
    /// <summary>
    /// Lock object held for every Enqueue; whatever drains _dataQueue has to lock the same object
    /// so the two sides exclude each other.
    /// </summary>
    private readonly object _queueLock;

    public BLEDataParser(Queue<short[]> dataQueue, object queueLock = null)
    {
        _dataQueue = dataQueue ?? throw new ArgumentNullException(nameof(dataQueue));
        // Without an explicit lock object the queue instance itself is locked, so a consumer can
        // simply lock the queue.
        _queueLock = queueLock ?? dataQueue;
    }

    // ============================================================
    // 프레임 체크 관련
    // ============================================================

    /// <summary>프레임 체크 활성화/비활성화</summary>
    public void SetConnectionFrameCheck(bool enabled)
    {
        // Takes effect from the next data packet; counts already gathered are kept.
        _connectionFrameCheck = enabled;
    }

    // ============================================================
    // 리셋
    // ============================================================

    public void ResetFrameCounters()
    {
        // After a reset the next packet's frame is compared against 0, so a first frame of 100
        // with checking on adds 99 to IntervalCount.
        CurrentFrame = 0;
        PreviousFrame = 0;
        IntervalCount = 0;
        FrameCount = 0;
        FrameCheckStarted = false;
        LastAccel = Vector3.zero;
        LastGyro = Vector3.zero;
    }

    // ============================================================
    // 메인 파싱
    // ============================================================

    /// <summary>
    /// PDU 바이너리 패킷 파싱. Command에 따라 분기.
    /// </summary>
    public void Parse(byte[] bytes, float interval, bool receiveOn, bool dataEnable)
    {
        // A packet needs the command byte and at least one more byte; null or shorter input is
        // ignored without raising any event.
        if (bytes == null || bytes.Length < 2) return;

        switch (bytes[0])
        {
            // Save-power requests are forwarded whatever receiveOn and dataEnable are.
            case CMD_SAVEPOWER:
                // 절전 모드 요청 → BLEManager에서 처리
                OnSavePowerRequested?.Invoke();
                break;

            case CMD_DATA:
                // IMU 데이터
                if (receiveOn)
                {
                    // The whole array length is passed as size; with reception off the sample is
                    // dropped and the last values are zeroed.
                    ParseDataPacket(bytes, bytes.Length, interval);
                }
                else
                {
                    LastAccel = Vector3.zero;
                    LastGyro = Vector3.zero;
                }
                break;

            // Button and response packets are forwarded only when dataEnable is true; receiveOn
            // has no effect on them.
            case CMD_BTNCONTROL:
                if (dataEnable) ParseButtonControl(bytes);
                break;

            case CMD_RESPONSE:
                if (dataEnable) ParseResponse(bytes);
                break;

            // Address packets are read only with receiveOn; the start and re-send commands share
            // one decoder and differ only in which event fires.
            case CMD_START:
                if (receiveOn) ParseAddress(bytes, isStart: true);
                break;

            case CMD_ADRESS:
                if (receiveOn) ParseAddress(bytes, isStart: false);
                break;

            // Interrupts are passed on whatever the flags are; ParseInterrupt itself checks
            // receiveOn.
            case CMD_INTERRUPT:
                ParseInterrupt(bytes, bytes.Length, interval, receiveOn, dataEnable);
                break;

            // Battery packets are decoded regardless of both flags.
            case CMD_BATTERY:
                ParseBattery(bytes);
                break;
        }
    }

    // ============================================================
    // CMD_DATA 처리
    // ============================================================

    /// <summary>IMU 데이터 패킷 파싱 — 3가지 형식 (124/64/20바이트)</summary>
    private void ParseDataPacket(byte[] bytes, int size, float interval)
    {
        // Layouts are tried largest first, so any packet of 124 bytes or more is read as the
        // 10-sample layout and one of 64 to 123 bytes as the 5-sample layout; extra trailing bytes
        // are ignored.
        if (size >= 124 && bytes.Length >= 124)
        {
            ParseExtendedFrames(bytes, interval);
        }
        else if (size >= 64 && bytes.Length >= 64)
        {
            ParseMediumFrames(bytes, interval);
        }
        else if (bytes[1] >= 20 && size >= 20 && bytes.Length >= 20)
        {
            // The single layout also needs bytes[1] to be at least 20; a packet under 20 bytes or
            // failing that check is dropped with no event or counter change.
            ParseSingleFrame(bytes, interval);
        }
    }

    /// <summary>124바이트 확장 포맷: 10프레임 처리</summary>
    private void ParseExtendedFrames(byte[] bytes, float interval)
    {
        // The frame number sits in the last two bytes, big-endian, and is shared by all 10
        // samples; bytes 0x01 0x2C give 300.
        short packetFrame = (short)(bytes[122] << 8 | bytes[123]);
        UpdateFrameCounter(packetFrame);

        short[] lastArr = null;
        for (int f = 0; f < 10; f++)
        {
            // Samples are 12 bytes apart after the 2-byte header, so sample 9 (offset 108) spans
            // bytes 110-121, ending just before the frame number.
            int offset = f * 12;
            short[] arr = new short[11];
            // Each value is a signed big-endian 16-bit word: the high byte is shifted left 8, OR'd
            // with the low byte, and the cast turns 0xFF 0xFE into -2.
            arr[0] = (short)(bytes[offset + 2] << 8 | bytes[offset + 3]);   // accelX
            arr[1] = (short)(bytes[offset + 4] << 8 | bytes[offset + 5]);   // accelY
            arr[2] = (short)(bytes[offset + 6] << 8 | bytes[offset + 7]);   // accelZ
            arr[3] = (short)(bytes[offset + 8] << 8 | bytes[offset + 9]);   // gyroX
            arr[4] = (short)(bytes[offset + 10] << 8 | bytes[offset + 11]); // gyroY
            arr[5] = (short)(bytes[offset + 12] << 8 | bytes[offset + 13]);  // gyroZ
            // Slots 7, 8 and 10 are zero in this layout; slot 9 carries the interval truncated
            // toward zero, so 16.7 becomes 16.
            arr[6] = packetFrame;
            arr[7] = 0;
            arr[8] = 0;
            arr[9] = (short)interval;
            arr[10] = 0;
            IncrementFrameCount();

            // Each sample is enqueued under its own lock, so the consumer can take samples between
            // them.
            lock (_queueLock) { _dataQueue.Enqueue(arr); }
            lastArr = arr;
        }
        // Saturation and the last sensor values come only from the final sample of the packet, so
        // a spike in an earlier sample raises no event.
        if (lastArr != null)
        {
            CheckAndNotifySaturation(lastArr);
            UpdateLastSensorValues(lastArr);
        }
    }

    /// <summary>64바이트 포맷: 5프레임 처리</summary>
    private void ParseMediumFrames(byte[] bytes, float interval)
    {
        // Same as the 10-sample layout with 5 samples; the frame number is in bytes 62-63, right
        // after sample 4's bytes 50-61.
        short packetFrame = (short)(bytes[62] << 8 | bytes[63]);
        UpdateFrameCounter(packetFrame);

        short[] lastArr = null;
        for (int f = 0; f < 5; f++)
        {
            int offset = f * 12;
            short[] arr = new short[11];
            arr[0] = (short)(bytes[offset + 2] << 8 | bytes[offset + 3]);
            arr[1] = (short)(bytes[offset + 4] << 8 | bytes[offset + 5]);
            arr[2] = (short)(bytes[offset + 6] << 8 | bytes[offset + 7]);
            arr[3] = (short)(bytes[offset + 8] << 8 | bytes[offset + 9]);
            arr[4] = (short)(bytes[offset + 10] << 8 | bytes[offset + 11]);
            arr[5] = (short)(bytes[offset + 12] << 8 | bytes[offset + 13]);
            arr[6] = packetFrame;
            arr[7] = 0;
            arr[8] = 0;
            arr[9] = (short)interval;
            arr[10] = 0;
            IncrementFrameCount();

            lock (_queueLock) { _dataQueue.Enqueue(arr); }
            lastArr = arr;
        }
        if (lastArr != null)
        {
            CheckAndNotifySaturation(lastArr);
            UpdateLastSensorValues(lastArr);
        }
    }

    /// <summary>20바이트 단일 포맷 파싱</summary>
    private void ParseSingleFrame(byte[] bytes, float interval)
    {
        // Here the frame number and slots 7 and 8 come from the packet itself, bytes 14-19,
        // instead of being fixed.
        short[] arr = new short[11];
        arr[0] = (short)(bytes[2] << 8 | bytes[3]);    // accelX
        arr[1] = (short)(bytes[4] << 8 | bytes[5]);    // accelY
        arr[2] = (short)(bytes[6] << 8 | bytes[7]);    // accelZ
        arr[3] = (short)(bytes[8] << 8 | bytes[9]);    // gyroX
        arr[4] = (short)(bytes[10] << 8 | bytes[11]);  // gyroY
        arr[5] = (short)(bytes[12] << 8 | bytes[13]);   // gyroZ
        arr[6] = (short)(bytes[14] << 8 | bytes[15]);   // frame
        arr[7] = (short)(bytes[16] << 8 | bytes[17]);
        arr[8] = (short)(bytes[18] << 8 | bytes[19]);
        arr[9] = (short)interval;
        arr[10] = 0;

        // Unlike the multi-sample layouts, counters, saturation and last values are updated before
        // the sample is queued.
        short packetFrame = arr[6];
        UpdateFrameCounter(packetFrame);
        IncrementFrameCount();
        CheckAndNotifySaturation(arr);
        UpdateLastSensorValues(arr);

        lock (_queueLock) { _dataQueue.Enqueue(arr); }
    }

    // ============================================================
    // CMD_INTERRUPT 처리
    // ============================================================

    private void ParseInterrupt(byte[] bytes, int size, float interval, bool receiveOn, bool dataEnable)
    {
        // 이벤트만 발행 — 실제 처리는 BLEManager의 IntrAction에서
        if (receiveOn)
        {
            // With reception on, a 20-byte interrupt packet is decoded in the single-frame layout
            // and queued, but it does not touch frame counters, saturation or last values.
            if (bytes[1] >= 20 && size >= 20 && bytes.Length >= 20)
            {
                short[] arr = new short[11];
                arr[0] = (short)(bytes[2] << 8 | bytes[3]);
                arr[1] = (short)(bytes[4] << 8 | bytes[5]);
                arr[2] = (short)(bytes[6] << 8 | bytes[7]);
                arr[3] = (short)(bytes[8] << 8 | bytes[9]);
                arr[4] = (short)(bytes[10] << 8 | bytes[11]);
                arr[5] = (short)(bytes[12] << 8 | bytes[13]);
                arr[6] = (short)(bytes[14] << 8 | bytes[15]);
                arr[7] = (short)(bytes[16] << 8 | bytes[17]);
                arr[8] = (short)(bytes[18] << 8 | bytes[19]);
                arr[9] = (short)interval;
                arr[10] = 0;

                lock (_queueLock) { _dataQueue.Enqueue(arr); }
            }
        }
        else
        {
            // With reception off nothing is queued and the last values are zeroed.
            LastAccel = Vector3.zero;
            LastGyro = Vector3.zero;
        }

        // The event fires for every interrupt packet, even one too short to decode or received
        // with reception off.
        OnInterruptReceived?.Invoke();
    }

    // ============================================================
    // CMD_BTNCONTROL 처리
    // ============================================================

    private void ParseButtonControl(byte[] bytes)
    {
        // A button packet needs byte 2; shorter ones raise no event.
        if (bytes.Length < 3) return;

        int keyNumber = 0;
        // Byte 2 values 1 and 2 map to keys 1 and 2; any other value still raises the event, with
        // key 0.
        switch (bytes[2])
        {
            case 1: keyNumber = 1; break;
            case 2: keyNumber = 2; break;
        }
        OnButtonPressed?.Invoke(keyNumber);
    }

    // ============================================================
    // CMD_RESPONSE 처리
    // ============================================================

    private void ParseResponse(byte[] bytes)
    {
        if (bytes.Length < 3) return;

        // The response code is byte 2 read as 0-255 and passed on unchanged.
        int keyNumber = bytes[2];
        OnResponseReceived?.Invoke(keyNumber);
    }

    // ============================================================
    // CMD_START / CMD_ADRESS 처리
    // ============================================================

    private void ParseAddress(byte[] bytes, bool isStart)
    {
        // Three big-endian signed words at bytes 2-7 need at least 8 bytes; shorter packets raise
        // no event.
        if (bytes.Length < 8) return;

        short x = (short)(bytes[2] << 8 | bytes[3]);
        short y = (short)(bytes[4] << 8 | bytes[5]);
        short z = (short)(bytes[6] << 8 | bytes[7]);

        if (isStart)
            OnAddressReceived?.Invoke(x, y, z);
        else
            OnAddressSet?.Invoke(x, y, z);
    }

    // ============================================================
    // CMD_BATTERY 처리
    // ============================================================

    private void ParseBattery(byte[] bytes)
    {
        // Bytes 2 and 3 are passed as two separate raw values of 0-255; no scaling is done here.
        if (bytes.Length < 4) return;
        int p1 = bytes[2];
        int p2 = bytes[3];
        OnBatteryReceived?.Invoke(p1, p2);
    }

    // ============================================================
    // 유틸리티
    // ============================================================

    private void UpdateFrameCounter(short newFrame)
    {
        CurrentFrame = newFrame;
        // The difference is computed as int: a jump from 10 to 13 adds 2, while equal, consecutive
        // or decreasing frames, including a wrap from 32767 to -32768, add nothing.
        if (CurrentFrame - PreviousFrame > 1 && _connectionFrameCheck)
            IntervalCount += CurrentFrame - PreviousFrame - 1;
        // PreviousFrame is updated even with checking off, so turning checking on later counts
        // gaps from the latest packet only.
        PreviousFrame = CurrentFrame;
    }

    private void IncrementFrameCount()
    {
        if (_connectionFrameCheck)
        {
            FrameCount++;
            FrameCheckStarted = true;
        }
    }

    private void CheckAndNotifySaturation(short[] arr)
    {
        // Only positive readings above 32700, close to the short maximum of 32767, count; a
        // reading pinned at the negative end does not trigger the event.
        bool isGyroSat = arr[3] > 32700
                      || arr[4] > 32700
                      || arr[5] > 32700;
        bool isAccelSat = arr[0] > 32700
                       || arr[1] > 32700
                       || arr[2] > 32700;

        // Fires once per checked sample and reports gyro and accel separately, e.g. (true, false)
        // when only a gyro axis is over the limit.
        if (isGyroSat || isAccelSat)
            OnSaturationDetected?.Invoke(isGyroSat, isAccelSat);
    }

    private void UpdateLastSensorValues(short[] arr)
    {
        LastAccel = new Vector3(arr[0], arr[1], arr[2]);
        LastGyro = new Vector3(arr[3], arr[4], arr[5]);
    }
}
