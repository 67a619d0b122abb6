/*
 * Records one golf swing from streamed IMU samples, finds the top of the backswing and then the
 * impact or timeout that ends the swing, and saves the finished swing. RecordingStart resets the
 * per-swing state and starts the record stopwatch. DataTimer turns on the mapper's real-time
 * mapping and closes a 10 second window. RecordExcute is fed each sample, and when it sets
 * recordEnd, Update runs RecordingStop one frame later to complete the swing curve. The save
 * methods serialize the curve data to JSON and keep it in the static swingDataAnalysis dictionary
 * under dataKey plus an index; the analysis path also hands the JSON and an upload path to a
 * database component.
 */
using HutongGames.PlayMaker;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UMA.CharacterSystem;


namespace TalvaTo
{
    public class SwingRecord : MonoBehaviour
    {
        /// <summary>
        /// Buffer that SaveGameSwingData fills and serializes; SaveAnalysisSwingData writes
        /// swingCurve.ClassData instead.
        /// </summary>
        public SwingDataClass classData = new SwingDataClass();
        /// <summary>
        /// Prefix of every key in swingDataAnalysis; an index is appended, so keys run SwingData0,
        /// SwingData1 and so on.
        /// </summary>
        public string dataKey = "SwingData";
        /// <summary>
        /// Written into game saves as the club argument and copied into recordClub after each save.
        /// </summary>
        public int currClub = 3;
        public string gameClub = "1";
        public MPU9250 IMU;

        public ClubGeometry clubGeometry;
        public SwingCurve swingCurve;
        public SwingMapper swingMapper;

        public SwingInfo swingInfo;
        public FbManager fbManager;
        public SwingAnalyser swingAnalyser;

        public float saveTotalDistance;
        public float saveCarryDistance;
        public float clubAngle;
        public float pathAngle;
        public float preTopAngle;
        public float preMaxAngle;
        private  float preClubAngle;
        public float morePreAngle;
        private  float preRollAngle;
        public float curRollAngleDiff;

        public Vector3 directVector = Vector3.zero;
        public Vector3 magnusVector = Vector3.zero;

        Vector3 velocityVector = Vector3.zero;
        public Vector3 preAccel = Vector3.zero;

        public float clubXAngle;
        public float clubYAngle;
        public float clubZAngle;

        private float time;
        private float preTotalTime, preTime;
        private float preDownTime;
        private float preTopTime;
        private float preSpeed;

        public int sex = 1;
        public float height = 165;
        public float weight = 50;

        public float headSpeed;
        public float maxSpeed;
        public float attackAcceleration;
        private bool disconnect;

        /// <summary>
        /// Despite its name this builder only assembles dictionary keys; it is emptied before each
        /// use so its text is dataKey followed by the entry count.
        /// </summary>
        System.Text.StringBuilder debugLog = new System.Text.StringBuilder();

        /// <summary>
        /// Set once RecordExcute finds the top of the backswing and cleared by RecordingStop; it
        /// picks which half of the detection logic runs.
        /// </summary>
        public bool topPoint;
        /// <summary>
        /// Set after the top once the roll angle crosses zero; it freezes headSpeed for non-putters
        /// and switches PutterVelQueue from a sliding window to appending.
        /// </summary>
        public bool downSwingStart;

        /// <summary>
        /// Hand-off flag from RecordExcute to Update; while it is true RecordExcute ignores every
        /// sample.
        /// </summary>
        public bool recordEnd = false;
        bool recording, acclTop;

    public UnityEvent onRecordingStarted;
        public UnityEvent onRecordingStopped;
        public UnityEvent onRecordingTimeEnd;

        private Stopwatch dataStopWatch = new Stopwatch();
        private Stopwatch recordStopWatch = new Stopwatch();

        public float saveFaceAngle, savePathAngle, saveSpeed, saveAttackAngle;
        public float saveSpinLoft, saveSmashFactor, saveTempo;
        public string saveBallFlight = "Test";
        public float saveAddressClubX, saveAddressClubZ, saveImpactClubX, saveImpactClubZ;

        public string saveTime = "0000-00-00-00-00-00";

        public float impactTime = 0;
        string CountDate = "";
        
        /// <summary>
        /// Putter head speeds: the last 6 before the downswing, growing to at most 21 entries after
        /// it.
        /// </summary>
        public Queue<float> VelocityArr = new Queue<float>();
        public static int gameNo = 0;
        public int mainScore = 0, oppoScore = 0;
        public int swingLength = 0;
        public int recordClub = 0;

        public static string jsonData;
        string tempURL = "";

        static string keyData;
        public int type;

        System.IO.DirectoryInfo recordDirectory;

        int SwingCount;

        /// <summary>
        /// The first instance to run Awake becomes instance; later ones leave it unchanged.
        /// </summary>
        public static SwingRecord instance;
        /// <summary>
        /// Counts post-top samples that arrive while the analyser's soundCheck is on; once it
        /// exceeds QtManager's FrameRate the recording ends.
        /// </summary>
        public int endChecker;
        public string debugURL;
        /// <summary>
        /// Passed as the club argument in analysis saves in place of currClub.
        /// </summary>
        public const int REAL_CLUB_AIX = 7;
      

        public bool isRecording
        {
            get { return recording; }
        }

        /// <summary>
        /// Reads and writes the same recording flag as isRecording, but setting it skips the
        /// resets, stopwatch and event that RecordingStart performs.
        /// </summary>
        public bool OnRecording
        {
            get { return recording; }
            set { recording = value; }
        }




        private void Awake()
        {

            if (instance == null)
            {
                instance = this;
            }

            // LoadAllData starts a coroutine that waits a frame, so the dictionary is filled only
            // after Awake has returned.
            LoadAllData();

            // SwingCount is a per-day counter: the stored date is compared with today's date in
            // yyyy-MM-dd form, and a different date resets the stored count to 0.
            CountDate = PlayerPrefs.GetString("Date", "");
           
            if (CountDate != "")
            {
                if (CountDate == DateTime.Now.ToString("yyyy-MM-dd"))
                {
                    SwingCount = PlayerPrefs.GetInt("SwingCount");
                }
                else
                {
                    SwingCount = 0;
                    PlayerPrefs.SetInt("SwingCount", 0);
                    PlayerPrefs.SetString("Date", DateTime.Now.ToString("yyyy-MM-dd"));
                }
            }
            else
            {
                // On first run the date and a zero count are stored, and SwingCount keeps its
                // default of 0.
                PlayerPrefs.SetString("Date", DateTime.Now.ToString("yyyy-MM-dd"));
                PlayerPrefs.SetInt("SwingCount", 0);
            }
        }

        private void OnEnable()
        {

            // When swingCurve is not assigned it is taken from the same GameObject; if there is no
            // such component it stays null.
            if (swingCurve == null)
            {
                swingCurve = transform.GetComponent<SwingCurve>();
            }


        }


        public float ImpactVelocity;
        public float GyroP;
        public float AccelP;



        // Update is called once per frame
        void Update()
        {
           
            BLEManager BM = BLEManager.instance;

            // Without clubGeometry Update does nothing, and that includes the recordEnd hand-off
            // below.
            if (clubGeometry == null)
            {
                return;
            }

          
            
            if (IMU != null)
            {
                // A disconnect reported by the BLE manager aborts the swing through ErrorStop,
                // which returns at once when nothing is recording.
                if (BM != null && BM.isDisconnecting && !disconnect)
                {
                    ErrorStop();
                    disconnect = true;
                }
                else if (BM != null && BM.isDisconnecting)
                    disconnect = false;
            }

            if(recordEnd)
            {
                // The flag is cleared before the coroutine starts so the stop is queued once;
                // RecordingStopThread waits one frame and then calls RecordingStop.
                recordEnd = false;
                StartCoroutine(RecordingStopThread());
                
            }

            


        }


       

        public void LoadAllData()
        {
            StartCoroutine(LoadData());
            
        }

        IEnumerator LoadData()
        {
            // Yielding first moves the disk reads out of the Awake call.
            yield return null;

            // The dictionary is static, so clearing it also drops entries that any other instance
            // added.
            swingDataAnalysis.Clear();

            recordDirectory = new System.IO.DirectoryInfo(SgPaths.PersistentDataPath + "/Recordings");

            if (!recordDirectory.Exists)
            {
                recordDirectory.Create();

            }

            FileInfo[] files = recordDirectory.GetFiles("*.json");

            if (files.Length != 0)
            {
                // Files are ordered by name so the loop below can take the last 15 in that order.
                Array.Sort<FileInfo>(files,
                    delegate (FileInfo file1, FileInfo file2)
                    { return file1.Name.CompareTo(file2.Name); });


                    // j is the key index. The loop walks backwards from the last file over 15
                    // positions. For example, with 20 files i runs from 19 down to 5, and the last
                    // file by name becomes dataKey plus 0. With 3 files i also goes negative, and
                    // the check below skips those positions. Empty files are skipped without using
                    // an index, so the keys stay dense.
                    int j = 0;

                //데이터 유니티 메모리(Dictionary)에 15개만 올림 
                for (int i = files.Length - 1; i > files.Length - 16; i--)
                {

                    if (i >= 0)
                    {
                        string datafilecontent = System.IO.File.ReadAllText(SgPaths.PersistentDataPath + "/Recordings/" + files[i].Name);
                        

                        if (0 < datafilecontent.Length && i >= 0)
                        {
                            swingDataAnalysis.Add(dataKey + j.ToString(), datafilecontent);
                            j += 1;
                        }

                    }

                }
            }


            
        }

        public void RecordInitialize()
        {
            // The previous swing's total time, top, max angle, club angle and speed are kept in
            // the pre fields before the values RecordExcute compares against are zeroed.
            preTotalTime = swingCurve.totalTime;
            preTopAngle = swingCurve.topAngle;
            preTopTime = swingCurve.topTime;
            preMaxAngle = swingCurve.maxAngle;
            preClubAngle = clubAngle;
            preSpeed = swingCurve.attackspeed;

            // With preTime at 0, the first sample's delta is its whole IMU.time; a first sample at
            // 0.01 s integrates acceleration over 0.01 s.
            preTime = 0;

            swingCurve.topAngle = 0;
            topPoint = false;

            swingCurve.maxAngle = 0;

            morePreAngle = 0;
            preRollAngle = 0;
         
            maxSpeed = 0;
            downSwingStart = false;
            velocityVector = Vector3.zero;
            preAccel = Vector3.zero;

            swingCurve.attackspeed = 0;
            attackAcceleration = 0;
            clubAngle = 0;
            time = 0;
        }

        /// <summary>
        /// Called per IMU sample and active only while recording and before recordEnd. limitUnit is
        /// the angle margin for both top and impact detection. hand sets the direction through
        /// ReverseCheck and reverseResult: with hand true the backswing lowers the roll angle, and
        /// with hand false every comparison is flipped.
        /// </summary>
        public void RecordExcute(float curRollAngle, Vector3 angleAccel, Vector3 acc, float limitUnit, float displacement, bool hand)
        {
          

            if (recording && !recordEnd)
            {
                Vector3 accel = acc;
                float accDelta = IMU.time - preTime;

                // Velocity is integrated as acceleration times the IMU time step, e.g. acc (0, 2,
                // 0) over 0.01 s adds (0, 0.02, 0).
                velocityVector += accel * accDelta;
                preTime = IMU.time;


                // Samples whose roll angle equals the previous one are skipped entirely, so
                // preRollAngle and all detection state change only when the angle moves.
                if (curRollAngle != preRollAngle)
                {
                    if (!downSwingStart || IMU.Putter)
                    {
                        curRollAngleDiff = swingCurve.CalcluateVelocity(curRollAngle, preRollAngle, swingCurve.IntervalTime);
                        // headSpeed is 1.5 times the roll velocity from CalcluateVelocity plus -80
                        // times acc.y; a velocity of 100 with acc.y of -0.5 gives 150 + 40 = 190.
                        headSpeed = 1.5f * curRollAngleDiff + (acc.y * -80);
                    }

                    if (swingCurve.PlayerClub.defaultClub.clubType == ClubType.Putter)
                    {
                        PutterVelQueue();
                    }

                    //백스윙
                    if (ReverseCheck(curRollAngle < swingCurve.topAngle, hand))
                    {
                        // With hand true, topAngle keeps the lowest roll angle seen and topTime
                        // its IMU time; with hand false the test becomes cur >= topAngle, so it
                        // keeps the highest and equal values refresh topTime.
                        swingCurve.topAngle = curRollAngle;
                        swingCurve.topTime = IMU.time;
                    }

                    // maxAngle tracks the opposite extreme; it is reset to topAngle when the top
                    // is found, so afterwards it holds the follow-through peak.
                    if (ReverseCheck((swingCurve.maxAngle < curRollAngle), hand))
                    {
                        swingCurve.maxAngle = curRollAngle;
                    }
                    

                    // Before the top preAccel.x keeps the lowest acc.x, and after it the highest;
                    // because RecordInitialize zeroes it, the pre-top value never rises above 0.
                    if (topPoint)
                    {
                        if (preAccel.x < acc.x)
                        {
                            preAccel.x = acc.x;
                        }
                    }
                    else
                    {
                        if (acc.x < preAccel.x)
                        {
                            preAccel.x = acc.x;
                        }
                    }

                    // Top detection waits for 0.25 s of IMU time. With hand true and limitUnit 10,
                    // a topAngle of -90 and a sample at -75 give -75 - (-90) = 15 > 10, and -75 <
                    // 0, so the top is set.
                    if (!topPoint && 0.25f < IMU.time)
                    {
                        //탑지점 찍히면

                        if (reverseResult(curRollAngle - swingCurve.topAngle, hand) > limitUnit && ReverseCheck((curRollAngle < 0), hand))
                        {
                            topPoint = true;
                            acclTop = false;
                            endChecker = 0;

                            swingCurve.maxAngle = swingCurve.topAngle;
                            try
                            {
                                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                                    string.Format("[{0:HH:mm:ss.fff}] [RecordExcute] ★ TOP-DETECT topAngle={1:F1} curRollAngle={2:F1} IMU.time={3:F3}\n",
                                        System.DateTime.Now, swingCurve.topAngle, curRollAngle, IMU.time));
                            }
                            catch { }
                        }
                    }
                    else if (topPoint)
                    {
                        //백스윙 통과 후
                       


                        if (swingCurve.swingAnalyser != null && swingCurve.swingAnalyser.soundCheck)
                        {
                            endChecker++;
                        }

                        // A sample that has just lowered topAngle in the backswing block above has
                        // an IMU.time equal to topTime. It returns here before any end test and
                        // without updating preRollAngle.
                        if (IMU.time == swingCurve.topTime)
                        {
                            return;
                        }


                        //다운스윙 최저점 갱신

                        if (ReverseCheck((curRollAngle < swingCurve.topAngle), hand) )
                        {
                            swingCurve.topAngle = curRollAngle;
                            swingCurve.topTime = IMU.time;
                        }

                        if (!downSwingStart)
                        {
                            // The downswing is marked once the roll angle reaches 0 or above with
                            // hand true, that is, once it leaves the negative side where the top
                            // sits.
                            if(ReverseCheck(curRollAngle >= 0, hand) && !acclTop)
                            downSwingStart = true;

                           
                        }

                        



                        // Impact test: with hand true, maxAngle 120, limitUnit 10 and a sample at
                        // 105 give 120 - 105 = 15 > 10 with 105 > 0, so the swing ends.
                        if (reverseResult(swingCurve.maxAngle - curRollAngle, hand) > limitUnit && ReverseCheck((curRollAngle > 0), hand) && !acclTop)
                        {
                            try
                            {
                                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                                    string.Format("[{0:HH:mm:ss.fff}] [RecordExcute] ★ IMPACT-DETECT recordEnd=true curRollAngle={1:F1} maxAngle={2:F1} limitUnit={3:F1}\n",
                                        System.DateTime.Now, curRollAngle, swingCurve.maxAngle, limitUnit));
                            }
                            catch { }
                            if (BLEManager.instance != null){ BLEManager.instance.InterruptStop(); }   // 임팩트 후 BLE 조기 해제
                            // The stop is left to Update through this flag, and the return skips
                            // the roll-angle history update for this final sample.
                            recordEnd = true;
                            swingCurve.onMapping = false;


                            return;
                        }
                        else if (endChecker > QtManager.instance.FrameRate)
                        {
                            try
                            {
                                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                                    string.Format("[{0:HH:mm:ss.fff}] [RecordExcute] ★ ENDCHECKER-TIMEOUT recordEnd=true endChecker={1} frameRate={2}\n",
                                        System.DateTime.Now, endChecker, QtManager.instance.FrameRate));
                            }
                            catch { }
                            if (BLEManager.instance != null) { BLEManager.instance.InterruptStop(); }   // 엔드체크 타임아웃 조기 해제
                            // The timeout ends the swing the same way as an impact, including the
                            // early BLE stop and the return.
                            recordEnd = true;
                            swingCurve.onMapping = false;

                            return;
                        }

                        
                    }

                    // morePreAngle holds the sample before the previous one, so the two fields
                    // form a two-step history of roll angles.
                    morePreAngle = preRollAngle;
                    preRollAngle = curRollAngle;
                }

            }
          
        }

        public void PutterVelQueue()
        {
            // Before the downswing the queue is a sliding window of the last 6 speeds. After the
            // downswing starts, speeds are appended until there are 21, so a full window gains at
            // most 15 more.
            if(!downSwingStart)
            {
                if (VelocityArr.Count < 6)
                {
                    VelocityArr.Enqueue(headSpeed);
                }
                else
                {
                    VelocityArr.Dequeue();
                    VelocityArr.Enqueue(headSpeed);
                }
            }
            else
            {
                if(VelocityArr.Count < 21)
                    VelocityArr.Enqueue(headSpeed);
            }
        }

        public void RecordingStart()
        {

            try
            {
                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                    string.Format("[{0:HH:mm:ss.fff}] [SwingRecord.RecordingStart] called clubGeo={1} ", System.DateTime.Now,  (clubGeometry != null))
                    + string.Format("swingMapper={0} replaying={1} ", (swingMapper != null), swingMapper?.isReplaying)
                    + string.Format("onMapping={0}\n", swingMapper?.swingCurve?.onMapping));
            }
            catch { }
            // The BLE overflow flags and ReplayEnd are reset even when the clubGeometry check
            // below returns early.
            BLEManager.instance.accel_over = false;
            BLEManager.instance.gyro_over = false;

            swingMapper.ReplayEnd = false;

            if (clubGeometry == null)
            {
                return;
            }


            // Clearing the putter speed queue and the curve's impact flag and previous readings
            // keeps the last swing's data out of this one.
            VelocityArr.Clear();
            swingMapper.swingCurve.BallImapct = false;

            swingMapper.swingCurve.PreAccel = Vector3.zero;
            swingMapper.swingCurve.PreGyro = Vector3.zero;

            // State is reset and the stopwatch started before recording goes true, because
            // RecordExcute begins acting the moment that flag is set.
            RecordInitialize();
            RecordTimeStart();

            recording = true;
            onRecordingStarted.Invoke();
        }

        IEnumerator RecordingStopThread()
        {
            yield return null;
            RecordingStop();

        }

        public void RecordingStop()
        {

            // A second call, or a call after ErrorStop or StaticStop, returns here without
            // touching the curve.
            if (!recording)
            {
                return;
            }

            try
            {
                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                    string.Format("[{0:HH:mm:ss.fff}] [SwingRecord.RecordingStop] ENTER onMapping={1} topPoint={2}\n",
                        System.DateTime.Now, swingCurve.onMapping, topPoint));
            }
            catch { }

            recording = false;
            IMU.record = false;
            topPoint = false;

            // The club angles are read from the club transform at stop time; localEulerAngles lie
            // in 0 to 360, so clubXAngle lies in -360 to 0.
            clubXAngle = -clubGeometry.clubObj.localEulerAngles.x;
            clubYAngle = clubGeometry.clubObj.localEulerAngles.y;
            clubZAngle = clubGeometry.clubObj.localEulerAngles.z;

            // The curve is cleared and rebuilt for the club hand before OnRecordingStopped fires,
            // so its listeners see the completed curve.
            swingCurve.ClearCurve();
            swingCurve.CompleteCurve(swingCurve.clubHand);
            swingCurve.OnRecordingStopped.Invoke();
            swingCurve.onMapping = false;

            downSwingStart = false;
            preAccel = Vector3.zero;
           


        }


        /// <summary>
        /// DataTimer sets its value in milliseconds, from 0 up to 10000.
        /// </summary>
        public Slider TimerSlider;

        public void RecordTimeStart()
        {
            TimerSlider.value = 0;

            // Start keeps any time already counted; DataTimerCheckStart is what zeroes this watch.
            recordStopWatch.Start();
        }

        /// <summary>
        /// Aborts a swing without completing the curve; unlike StaticStop it raises
        /// onRecordingStopped.
        /// </summary>
        public void ErrorStop()
        {
            if (!recording)
            {
                return;
            }

            onRecordingStopped.Invoke();
            recording = false;
            downSwingStart = false;
            swingCurve.onMapping = false;
            IMU.record = false;

        }

        public void DataTimerCheckStart()
        {
            try
            {
                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                    string.Format("[{0:HH:mm:ss.fff}] [SwingRecord.DataTimerCheckStart] called recording={1}\n",
                        System.DateTime.Now, recording));
            }
            catch { }
            // Stopwatch.Reset stops and zeroes both watches, so this must run before
            // RecordingStart. If it runs afterwards, the record watch stays at 0 and DataTimer's
            // 200 ms step cannot fire until RecordTimeStart runs again.
            dataStopWatch.Reset();
            recordStopWatch.Reset();
            StartCoroutine(DataTimer());
        }

        /// <summary>
        /// Runs once per frame over a fixed 10 s window measured by dataStopWatch, whether or not a
        /// swing is in progress.
        /// </summary>
        public IEnumerator DataTimer()
        {
            dataStopWatch.Start();

            bool StartInit = false;


            while (true)
            {
                // Real-time mapping is switched on once, after recording has run for more than 200
                // ms, and StartInit stops it from repeating. Putters skip the wait: during the
                // first 200 ms the mapper is switched on every frame.
                if (!StartInit && recording)
                {
                    if (recordStopWatch.ElapsedMilliseconds > 200)
                    {
                        // 스윙 녹화 시작 직후 SwingMapper 상태 스냅샷
                        try
                        {
                            BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                                string.Format("[{0:HH:mm:ss.fff}] [SwingRecord.DataTimer] recording=true recordSW={1}ms ", System.DateTime.Now, recordStopWatch.ElapsedMilliseconds)
                                + string.Format("→ setting realtimeMapping=true replaying={0} ", swingMapper?.isReplaying)
                                + string.Format("clubGeo={0} largeShotAni={1} IMU={2}\n",
                                    (swingMapper?.clubGeometry != null),
                                    (swingMapper?.largeShotAnimator != null),
                                    (swingMapper?.IMU != null)));
                        }
                        catch { }
                        swingMapper.Recording = true;
                        swingMapper.realtimeMapping = true;
                        swingMapper.preAngle = 0;
                        StartInit = true;

                        try
                        {
                            BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                                string.Format("[{0:HH:mm:ss.fff}] [SwingRecord.DataTimer] AFTER: onMapping={1} realtimeMapping={2}\n",
                                    System.DateTime.Now, swingMapper?.swingCurve?.onMapping, swingMapper?.realtimeMapping));
                        }
                        catch { }
                    }
                    else
                    {
                        if (IMU.Putter)
                        {
                            swingMapper.Recording = true;
                            swingMapper.realtimeMapping = true;
                            swingMapper.preAngle = 0;
                        }
                    }

                }

                // The window closes after 10000 ms whatever the recording state, and
                // onRecordingTimeEnd is raised after the loop.
                if (dataStopWatch.ElapsedMilliseconds >= 10000)
                {
                    try
                    {
                        BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt"),
                            string.Format("[{0:HH:mm:ss.fff}] [SwingRecord.DataTimer] TIMEOUT 10s ? StartInit={1} recording={2} onMapping={3}\n",
                                System.DateTime.Now, StartInit, recording, swingMapper?.swingCurve?.onMapping));
                    }
                    catch { }
                    break;
                }
                TimerSlider.value = dataStopWatch.ElapsedMilliseconds;

                yield return null;
            }

            onRecordingTimeEnd.Invoke();
            recordStopWatch.Stop();
            dataStopWatch.Stop();
        }

        /// <summary>
        /// Ends recording quietly: it raises no event and does not complete the curve.
        /// </summary>
        public void StaticStop()
        {
            if (!recording)
            {
                return;
            }

            recording = false;

            downSwingStart = false;
            swingCurve.onMapping = false;
            IMU.record = false;



        }
        // 직전에 저장한 스윙의 KFDS 와 비교해 같은 스윙의 중복 저장을 막는다.
        private static KeyFrameDataStruct[] _lastSavedKfds;
        /// <summary>
        /// Returns false when either array is null or the current one is empty, so an empty swing
        /// is never a duplicate. Otherwise the arrays match only if their lengths agree and every
        /// keyframe has equal Time, Angle, Quater, Accel, Gyro and displacement.
        /// </summary>
        static bool SameKfds(KeyFrameDataStruct[] current, KeyFrameDataStruct[] previous) {
            if (current == null || previous == null || current.Length == 0) return false;
            if (current == previous) return true;                  // 같은 배열 참조면 즉시 동일
            if (current.Length != previous.Length) return false;
            for (int i = 0; i < current.Length; i++) {
                if (current[i].Time != previous[i].Time || current[i].Angle != previous[i].Angle || current[i].Quater != previous[i].Quater
                 || current[i].Accel != previous[i].Accel || current[i].Gyro != previous[i].Gyro || current[i].displacement != previous[i].displacement) return false;
            }
            return true;
        }
        /// <summary>
        /// Fills swingCurve.ClassData through SwingDataReset and serializes it. Unless its KFDS
        /// matches the last saved one, it adds the JSON to the dictionary and hands it, with a
        /// built path, to the DB Manager. Exceptions are logged, and the finally block marks the
        /// capture stamp used either way.
        /// </summary>
        public void SaveAnalysisSwingData()
        {
            try
            {

                // main is 0 when swingCurve.clubHand is true and 1 otherwise.
                int main = 0;

                if (swingCurve.clubHand)
                    main = 0;
                else
                    main = 1;

                gameClub = swingCurve.PlayerClub.defaultClub.clubType.GetHashCode().ToString();

                // The counter is bumped and stored before the duplicate check, so a skipped
                // duplicate still uses up a number.
                SwingCount++;
                PlayerPrefs.SetInt("SwingCount", SwingCount);

                if (fbManager.checkCurrent)
                {
                    // Online keys join the uid and the day's count, e.g. uid abc and count 7 give
                    // abc_7; otherwise the key is the literal offline.
                    keyData = string.Format("{0}_{1}", fbManager.uid, SwingCount);
                }
                else
                {
                    keyData = "offline";
                }





                // 캐시 스윙 데이터에도 난이도(type) 반영: 설정의 Difficulty = Casual/Intermediate/Pro
                // classType 0=Hard, 1=Normal, 2=Easy → Casual=2(Easy) / Intermediate=1(Normal) / Pro=0(Hard) 또는 1(Normal)
                string difficulty = PlayerPrefs.GetString("Difficulty", "Casual");
                bool hardCoachKey = PlayerPrefs.GetInt("CoachKey", 0) != 0;
                // A difficulty string outside these three leaves type at whatever the previous
                // save set.
                if (difficulty == "Casual") type = 2;
                else if (difficulty == "Intermediate") type = 1;
                else if (difficulty == "Pro") type = hardCoachKey ? 0 : 1; // Pro+CoachKey=Hard(0), Pro=Normal(1)

                // Sex comes from preferences rather than the sex field, and weight is fixed at 55
                // for sex 1 and 70 otherwise.
                int saveSex = PlayerPrefs.GetInt("Sex", 0);
                float saveHeight = ReadAvatarHeightCm(saveSex);
                float saveWeight = (saveSex == 1) ? 55f : 70f;   // 임시(UI 없음)
                // 연습 모드(PlayMaker "mode")
                int currentMode = CurrentModeValue();
                bool isPutter = (IMU != null && IMU.Putter) || swingCurve.PlayerClub.defaultClub.clubType == ClubType.Putter;
                float placeTempo = saveTempo;
                // Putters always keep saveTempo. For other clubs, modes 2 and 0 keep a positive
                // saveTempo, and every other case uses the curve: mode 2 with saveTempo 3.0 keeps
                // 3.0, while mode 1 or a tempo of 0 calls TempoFromCurve.
                if (!isPutter && (currentMode != 2 && currentMode != 0 || saveTempo <= 0f)) placeTempo = TempoFromCurve();
                string placeBallFlight = (currentMode == 2) ? saveBallFlight : "-";   // BallFlight 는 mode 2 일 때만, 그 외 "-"
                float fieldTotalDistance = saveTotalDistance;
                float fieldCarryDistance = saveCarryDistance;
                // Times are rounded to 3 decimals and angles, speeds and distances to 2, e.g.
                // 0.8347 s becomes 0.835 and 12.3468 becomes 12.35; Mathf.Round sends exact halves
                // to the even integer.
                swingCurve.ClassData.SwingDataReset
                (   keyData,
                    type,
                    saveSex,
                    saveHeight,
                    saveWeight,
                    main,
                    REAL_CLUB_AIX,
                    gameClub,
                    Mathf.Round(swingCurve.topTime * 1000) * 0.001f,
                    Mathf.Round(impactTime * 1000) * 0.001f,
                    Mathf.Round(swingCurve.totalTime * 1000) * 0.001f,
                    HighSpeedCapture.HighSpeedCaptureController.SaveStamp,
                    Mathf.Round(saveFaceAngle * 100) * 0.01f,
                    Mathf.Round(savePathAngle * 100) * 0.01f,
                    Mathf.Round(saveSpeed * 100) * 0.01f,
                    Mathf.Round(saveAttackAngle * 100) * 0.01f,
                    Mathf.Round(saveSpinLoft * 100) * 0.01f,
                    saveSmashFactor,
                    Mathf.Round(placeTempo * 1000) * 0.001f,
                    placeBallFlight,
                    Mathf.Round(saveAddressClubX * 100) * 0.01f,
                    Mathf.Round(clubYAngle * 100) * 0.01f,
                    Mathf.Round(saveAddressClubZ * 100) * 0.01f,    // addressClubZ (클럽헤드 방향, 도)
                    Mathf.Round(saveImpactClubX * 100) * 0.01f,  // impactClubX (클럽 진행방향, 도)
                    Mathf.Round(saveImpactClubZ * 100) * 0.01f,  // impactClubZ (수평 방향, 도)
                    Mathf.Round(fieldTotalDistance * 100) * 0.01f, // totalDistance (미터)
                    Mathf.Round(fieldCarryDistance * 100) * 0.01f     // carryDistance (미터)
                    );
                // Place 필드 (AIM DR/AP 라벨용)
                swingCurve.ClassData.Place = BuildPlace();
                

                recordClub = currClub;

                //저장 하는 부분
                jsonData = JsonUtility.ToJson(swingCurve.ClassData);
                // KFDS 가 이전 스윙과 같으면 저장/업로드를 생략한다.
                KeyFrameDataStruct[] kfds = swingCurve.ClassData.KFDS;
                // On a match nothing is stored or uploaded, but the counter bump and the stamp use
                // still take effect.
                if (!SameKfds(kfds, _lastSavedKfds))
                {
                    // Only the array reference is kept, so the next comparison reads whatever that
                    // array holds at that time.
                    _lastSavedKfds = kfds;

                    // The key index is the current count; after LoadData has loaded 15 files the
                    // next key is SwingData15. Add throws on an existing key, which lands in the
                    // catch and skips the upload.
                    int idx = swingDataAnalysis.Count;
                    debugLog.Remove(0, debugLog.Length);
                    debugLog.Append(dataKey);
                    debugLog.Append(idx);
                    string dataKeyWithIndex = debugLog.ToString();

                    swingDataAnalysis.Add(dataKeyWithIndex, jsonData);

                    // Path segments are the part of ID before the first underscore (offline stays
                    // whole), saveTime, club, the formatted numeric fields and the PlayMaker mode;
                    // a non-empty Place is added as an escaped query value.
                    tempURL = "https://swing-api.example/setSwingData3/" + swingCurve.ClassData.ID.Split(new char[] { '_' })[0]
            + "/" + swingCurve.ClassData.saveTime + "/" + swingCurve.ClassData.GameClub
            + "/" + SwingServerCopy.Num(swingCurve.ClassData.Speed)
            + "/" + SwingServerCopy.Num(swingCurve.ClassData.TotalDistance)
            + "/" + SwingServerCopy.Num(swingCurve.ClassData.FaceAngle)
            + "/" + SwingServerCopy.Num(swingCurve.ClassData.PathAngle)
            + "/" + SwingServerCopy.Num(swingCurve.ClassData.AddressClubX)
            + "/" + SwingServerCopy.Num(swingCurve.ClassData.ImpactClubX)
            + "/" + SwingServerCopy.Num(swingCurve.ClassData.SmashFactor)
            // 연습 모드("mode")를 저장 경로에 추가
            + "/" + PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value.ToString();
                    // Place 값이 있으면 쿼리로 붙인다.
                    if (!string.IsNullOrEmpty(swingCurve.ClassData.Place))
                        tempURL = tempURL + "?place=" + UnityWebRequest.EscapeURL(swingCurve.ClassData.Place);
                    debugURL = tempURL;

                    // The component is looked up by GameObject name on every save; if it is
                    // missing, the error is logged but the JSON stays in the dictionary.
                    var ddbMgrGo = GameObject.Find("DB Manager");
                    var ddbMgr = (ddbMgrGo != null) ? ddbMgrGo.GetComponent<DynamoDB.ddbManager>() : null;
                    if (ddbMgr != null)
                        ddbMgr.SaveAnalysisData(jsonData, tempURL);
                    else
                        Debug.LogError("[SwingRecord] 'DB Manager' 를 못 찾아 스윙 기록을 저장/업로드하지 못했다.");
                }
            }
            catch (Exception sendError)
            {
                Debug.Log(sendError.ToString());
            }
            finally
            {
                // 정상 완료/예외 어느 쪽이든 이 저장이 소비한 스탬프를 사용 처리한다.
                HighSpeedCapture.HighSpeedCaptureController.SaveStampUsed();
            }
        }

        // 캐릭터 키(cm): 아바타 DNA 의 height 값에서 환산하고, 읽을 수 없거나 범위를 벗어나면 기본값.
        private float ReadAvatarHeightCm(int sexValue)
        {
            // The result is in whole centimetres, and every early return gives the fallback for
            // the given sex.
            float fallback = (sexValue == 1) ? 161f : 175f;   // 기본값(여성 161 / 남성 175)

            try
            {
                if (swingCurve == null || swingCurve.PlayerClub == null) return fallback;

                Transform avatar = swingCurve.PlayerClub.transform.Find("UMA/UMA_avatar");
                if (avatar == null) return fallback;

                DNAEditor dnaEditor = avatar.GetComponent<DNAEditor>();
                if (dnaEditor == null || dnaEditor.dna == null) return fallback;
                if (!dnaEditor.dna.ContainsKey("height")) return fallback;

                float dnaHeight = dnaEditor.GetValue("height");
                // A DNA height within 0.0025 of 0.5, such as 0.501, returns the fallback rather
                // than a converted value.
                if (Mathf.Abs(dnaHeight - 0.5f) < 0.0025f) return fallback;

                // A DNA height of 0.74 gives 150 + 0.26 / 0.51 * 50 = 175.49, rounded to 175. A
                // height of 0.3 gives 132.35, below 140, so the fallback is used. A height of 0.45
                // gives 147.06, which passes the range check and is clamped up to 150.
                float heightCm = 150f + (dnaHeight - 0.48f) / 0.51f * 50f;
                if (heightCm < 140f || heightCm > 210f) return fallback;

                heightCm = Mathf.Clamp(heightCm, 150f, 200f);
                return Mathf.Round(heightCm);
            }
            catch (Exception e) { Debug.LogWarning("[SwingRecord] avatar height unreadable, using default: " + e.Message); }
            return fallback;
        }

        private int CurrentModeValue()
        {
            var vars = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            var mode = vars != null ? vars.FindFsmInt("mode") : null;
            // Returns -1 when the globals or the mode variable are missing; SaveAnalysisSwingData
            // then takes the tempo from the curve and writes "-" as the ball flight.
            return mode != null ? mode.Value : -1;
        }

        // 템포 = 백스윙 시간 / 다운스윙 시간. 하나라도 없으면 0.
        private float TempoFromCurve()
        {
            float back = swingCurve.upSwingTime;                       // 백스윙 시간
            // The downswing time is ImpactTime minus the backswing time: back 0.9 and ImpactTime
            // 1.2 give 0.3 and a tempo of 3.0. downSwingTime is only tested for being positive and
            // does not enter the division.
            float down = swingCurve.ImpactTime - back;
            return (back > 0f && swingCurve.downSwingTime > 0f && down > 0f) ? back / down : 0f;
        }

        // Place 라벨: PlayMaker "mode" 값에 따른 2글자 약호(DR/AP/TG/TN/AN) 또는 FC_<맵코드>_<홀번호>, 그 외 빈 문자열.
        private string BuildPlace()
        {
            try
            {
                var vars = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
                if (vars == null) return "";

                var mode = vars.FindFsmInt("mode");
                int m = (mode != null) ? mode.Value : -1;
                // Any mode without a case, including the -1 used for a missing variable, yields an
                // empty label.
                switch (m)
                {
                    case 2:  return "DR";                               // 드라이빙
                    case 6:  return "AP";                               // 어프로치
                    case 5:  return "TG";                               // 이벤트 TargetGolf
                    case 4:
                    case 3:  return "TN";                               // 이벤트 토너먼트
                    case 0:  return "AN";                               // 이벤트 앨버트로스
                    case 1:
                    case 10: {                                          // FC_<맵코드>_<홀번호>
                        var mapCodeV = vars.FindFsmString("mapCode");
                        string mapCode = (mapCodeV != null && mapCodeV.Value != null) ? mapCodeV.Value.Trim() : "";
                        string holeNum = ReadHoleNumberText();          // 홀 라벨 텍스트(예: "14")
                        // Missing parts are dropped with their underscore: mapCode A3 and hole 14
                        // give FC_A3_14, an empty mapCode gives FC_14, and both empty give FC.
                        string place = "FC";
                        if (mapCode.Length > 0) place += "_" + mapCode;
                        if (holeNum.Length > 0) place += "_" + holeNum;
                        return place;
                    }
                    default: return "";
                }
            }
            catch (Exception e) { Debug.LogWarning("[SwingRecord] BuildPlace failed: " + e.Message); }
            return "";
        }

        // 현재 홀 번호 텍스트(예: "14")
        // "Hole Info(Number)".text (UIManager Game>MainMenuUI>Top Panel>CCname>CourseInfo>PlayerScore>HoleNumber>Hole Info(Number))
        private static string ReadHoleNumberText()
        {
            try
            {
                // The label is found by name and path on every call, and any missing object or
                // text yields an empty string.
                var go = GameObject.Find("UIManager");
                if (go == null) return "";
                var t = go.transform.Find("Game/MainMenuUI/Top Panel/CCname/CourseInfo/PlayerScore/HoleNumber/Hole Info(Number)");
                if (t == null) return "";
                var txt = t.GetComponent<Text>();
                return (txt != null && txt.text != null) ? txt.text.Trim() : "";
            }
            catch { }
            return "";
        }



        /// <summary>
        /// Runs TestAnalyzeCurve, then fills classData with the sex, height, weight and currClub
        /// fields and the current time as yyyy-MM-dd-HH-mm-ss. It writes one keyframe per
        /// rollAngles key and stores the JSON through SaveGameData without uploading it. keyData is
        /// static and set only by SaveAnalysisSwingData, so it is null before any analysis save.
        /// Every exception is swallowed.
        /// </summary>
        public void SaveGameSwingData()
        {
            try
            {
                swingCurve.TestAnalyzeCurve();

                int main = 0;

                if (swingCurve.clubHand)
                    main = 0;
                else
                    main = 1;

                gameClub = swingCurve.PlayerClub.defaultClub.clubType.GetHashCode().ToString();

                classData.SwingDataReset
                (   keyData,
                    type,
                    sex,
                    height,
                    weight,
                    main,
                    currClub,
                    gameClub,
                    Mathf.Round(swingCurve.topTime * 1000) * 0.001f,           //backswingTime
                    Mathf.Round(impactTime * 1000) * 0.001f,                   //downswingTime
                    Mathf.Round(swingCurve.totalTime * 1000) * 0.001f,         //totalTime
                    swingCurve.rollAngles.length,
                    System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"),
                    Mathf.Round(saveFaceAngle * 100) * 0.01f,         //faceAngle
                    Mathf.Round(savePathAngle * 100) * 0.01f,         //pathAngle
                    Mathf.Round(saveSpeed * 100) * 0.01f,             //speed
                    Mathf.Round(saveAttackAngle * 100) * 0.01f,       //attackAngle
                    Mathf.Round(saveSpinLoft * 100) * 0.01f,          //spinLoft
                    saveSmashFactor,             //smashFactor
                    Mathf.Round(saveTempo * 1000) * 0.001f,           //tempo
                    saveBallFlight,                                   //ballFlight
                    Mathf.Round(saveAddressClubX * 100) * 0.01f,      //addressClubX
                    Mathf.Round(clubYAngle * 100) * 0.01f,            //addressClubY
                    Mathf.Round(saveAddressClubZ * 100) * 0.01f,      //addressClubZ
                    Mathf.Round(saveImpactClubX * 100) * 0.01f,       //impactClubX
                    Mathf.Round(saveImpactClubZ * 100) * 0.01f,       //impactClubZ (클럽 진행방향, 도)
                    Mathf.Round(saveTotalDistance * 100) * 0.01f,     //totalDistance (미터)
                    Mathf.Round(saveCarryDistance * 100) * 0.01f      //carryDistance (미터)
                    );

                // Index i also reads ReplayAngles and displacements, so those curves need at least
                // as many keys as rollAngles; the time field is reused and ends at the last
                // keyframe's time.
                for (int i = 0; i < swingCurve.rollAngles.length; i++)
                {
                    // keyframe
                    time = swingCurve.rollAngles[i].time;
                    classData.KFDSinit(i, time, swingCurve.ReplayAngles[i].value, swingCurve.EvaluateQuaternion(time), swingCurve.EvaluateAccel(time), swingCurve.EvaluateGyro(time), swingCurve.displacements[i].value);
                }
                recordClub = currClub;
                jsonData = JsonUtility.ToJson(classData);
                SaveGameData(jsonData);
                classData = null;

            }
            catch (Exception)
            {


            }
        }
        //파일보관
        public Dictionary<string, string> SaveGameData(string JsonData)
        {
            // An empty string is not stored; a null argument does not equal the empty string, so
            // it passes this check.
            if (!string.Equals(JsonData, ""))
            {

                int index = swingDataAnalysis.Count;
                debugLog.Remove(0, debugLog.Length);
                debugLog.Append(dataKey);
                debugLog.Append(index);
                string dataKeyWithIndex = debugLog.ToString();

                swingDataAnalysis.Add(dataKeyWithIndex, JsonData);


                

            }
            // Returns the shared static dictionary itself, not a copy, so callers see later
            // additions.
            return swingDataAnalysis;
        }

        /// <summary>
        /// Returns formula unchanged when reverse is true and negated otherwise; with hand false,
        /// cur &lt; topAngle becomes cur &gt;= topAngle.
        /// </summary>
        bool ReverseCheck(bool formula, bool reverse)
        {
            if (reverse)
                return formula;
            else
                return !formula;
        }

        /// <summary>
        /// Negates when reverse is false: with hand false, topAngle 90 and a sample at 75 give -(75
        /// - 90) = 15, the same margin that hand true gives for the mirrored swing.
        /// </summary>
        float reverseResult(float formula, bool reverse)
        {
            if (reverse)
                return formula;
            else
                return -formula;
        }

        /// <summary>
        /// Static, so it is shared by every instance and outlives any one of them; LoadData clears
        /// and rebuilds it from disk.
        /// </summary>
        public static Dictionary<string, string> swingDataAnalysis = new Dictionary<string, string>();
    }
}
