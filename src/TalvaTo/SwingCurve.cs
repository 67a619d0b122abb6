/*
 * Turns a stream of IMU sample arrays into a recorded golf swing, then into analysis curves and
 * swing metrics. A background task started by taskTester2 pops samples from QtManager's shared
 * queue through OnPop and passes each rotation to swingAnalyser. While SwingRecord is recording,
 * it also pushes time-stamped rotation, accel, gyro and displacement values into four queues under
 * mutex. CompleteCurve later drains those queues into roll-angle, displacement and up/down-swing
 * mapping curves and per-sample lists, and LoadJson rebuilds the same state from a saved
 * recording. TestAnalyzeCurve then reads the curves to derive path angle, face angle, head speed
 * and ball speed into swingInfo.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine.Events;
using Firebase.Auth;

namespace TalvaTo
{
	/// <summary>
	/// The component keeps two kinds of state side by side: live capture fields written by the
	/// background sampling task, and the curves and lists of the last completed or loaded swing,
	/// which are swapped in as whole objects once a swing is finished.
	/// </summary>
	[AddComponentMenu("TalvaTo/SwingCurve")]
	public class SwingCurve : MonoBehaviour
	{
        /// <summary>
        /// EvaluateVelocity scales non-putter speeds by 1 − (saveImpactClubX − 49) / 60. An impact
        /// X angle of 79 gives 1 − 30/60 = 0.5; from 109 upward the factor is zero or less and is
        /// ignored.
        /// </summary>
        public const float X_ANGLE_BASE_CORRECTION = 49f;
        public const float X_ANGLE_DIVIDE_CORRECTION = 60f;

        /// <summary>
        /// Holds the quaternion produced by the latest Conversion call, which EvaluateRecord also
        /// returns.
        /// </summary>
        public UnityEngine.Quaternion converseQuat = Quaternion.identity;

		/// <summary>
		/// Prefix for the SwingDataAnalysis keys built by LoadData, where suffix 0 is the file that
		/// sorts last by name.
		/// </summary>
		public string dataKey = "SwingData";
        /// <summary>
        /// Roll angle in degrees against time since the cut start point. After CompleteCurve,
        /// samples past ±30° may be replaced here by linear ramps while ReplayAngles keeps the
        /// measured values; after LoadJson both hold the same keys.
        /// </summary>
        public AnimationCurve rollAngles = new AnimationCurve();
        public AnimationCurve ReplayAngles = new AnimationCurve();

        /// <summary>
        /// clubAngles is filled by LoadJson from each sample's gyro x and serves as a fallback
        /// orientation source in TestAnalyzeCurve when no quaternion samples exist; clubVelocities
        /// holds speed against time.
        /// </summary>
        public AnimationCurve clubAngles = new AnimationCurve();
        public AnimationCurve clubVelocities = new AnimationCurve();

        /// <summary>
        /// These maps are inverted: the key time is a roll angle and the value is the swing time at
        /// which it was reached, so EvaluateUpSwing(angle) and EvaluateDownSwing(angle) answer
        /// "when". Impact is taken as EvaluateDownSwing(0).
        /// </summary>
        public AnimationCurve upswingMap = new AnimationCurve();
        public AnimationCurve downswingMap = new AnimationCurve();
        public AnimationCurve halfDownSwingMap = new AnimationCurve();
        public AnimationCurve GyroCorrectionMap = new AnimationCurve();

        /// <summary>
        /// Club angle from swingAnalyser for each loaded sample time, keyed by time; only LoadJson
        /// fills it.
        /// </summary>
        public AnimationCurve clubangleSwingMap = new AnimationCurve();

        public AnimationCurve quaternialSwingMap_x = new AnimationCurve();
        public AnimationCurve quaternialSwingMap_y = new AnimationCurve();
        public AnimationCurve quaternialSwingMap_z = new AnimationCurve();

        /// <summary>
        /// displacements keeps each sample's accel y; totalDisplacements is their running sum,
        /// reshaped by CorrectDisplacement after a swing is built.
        /// </summary>
        public AnimationCurve displacements = new AnimationCurve();
        public AnimationCurve totalDisplacements = new AnimationCurve();


        public SwingInfo swingInfo;
        public ClubGeometry clubGeometry;
        public SwingMapper swingMapper;
		public SwingAnalyser swingAnalyser;
		public PlayerClub PlayerClub;
		public FbManager fbManager;
		public SwingRecord swingRecord;
		/// <summary>
		/// Filled by LoadData with the raw JSON text of recent recordings, keyed by dataKey plus an
		/// index; being static, every instance shares one copy.
		/// </summary>
		public static Dictionary<string, string> SwingDataAnalysis = new Dictionary<string, string>();
        public static int size = 0;
        /// <summary>
        /// PlayerPrefs keys; Awake reads the coefficient and three flags through them, and an unset
        /// key yields 0 or false.
        /// </summary>
        public static string CALIBRATIONCOE = "CALIBRATIONCOE";
        public static string CALIBRATIONFLAG = "CALIBRATIONFLAG";
        public static string FACESHAFTFLAG = "FACESHAFTFLAG";
        public static string FACEOPENFLAG = "FACEOPENFLAG";
        public static string FACECLOSEFLAG = "FACECLOSEFLAG";

        public VelocityGraph ImpactAndDistance;
		public VelocityGraph DistanceAndVelocity;
		public VelocityGraph ShockAndDistance;
		public UnityEvent OnRecordingStarted;
		public UnityEvent OnRecordingStopped;
		public UnityEvent OnRecordingTimeEnd;

		public float maxRecordingTime = 5f;
		public UnityEngine.Vector3 preAccel = Vector3.zero;
		public UnityEngine.Vector3 directVector = Vector3.zero;
		public UnityEngine.Vector3 magnusVector = Vector3.zero;
		/// <summary>
		/// Selects between two mirrored sign conventions: when false, the analysis code negates
		/// path angles, flips the face-angle divisors and negates the angles it looks up in the
		/// downswing map.
		/// </summary>
		public bool clubHand = true;

		private bool _dataEnable = true;
		/// <summary>
		/// Per-sample record array for the last completed swing; CompleteCurve sizes it with
		/// createKFDS and fills it with KFDSinit, and ClassData exposes it.
		/// </summary>
		private SwingDataClass classData_ = new SwingDataClass();
		public bool downSwingStart = false;

		public static string JsonData;
		public TextAsset LeftswingString = null;
		public TextAsset RightswingString = null;
		public TextAsset LeftChipshotString = null;
        public TextAsset RightChipshotString = null;
        public TextAsset swingString = null;
		public string recordData;
		/// <summary>
		/// Sensor component; Awake looks it up by the "IMU" tag when the field is left unset. Many
		/// methods read IMU.Putter and IMU.time from it.
		/// </summary>
		public MPU9250 IMU = null;
		public float morePreAngle;
		public float attackspeed;
		public float maxSpeed;
        public float headSpeed;
		public float curRollAngleDiff = 0;

		public float ClubXAngle = 0;
		public float ClubYAngle = 0;
		public float ClubZAngle = 0;

        bool checkSave = true;
        string filename = "";
        string entityType = "";

        /// <summary>
        /// These settings only shape the moveVector that OnPop computes from accel y.
        /// </summary>
        [Header("- Compute Settings")]
        [Range(0f, 1f)]
        public float maxPosition;
        [Range(-1f, 1f)]
        public float multiplyPosition;
        [Range(0f, 1f)]
        public float multiplyHeight;
        [Range(0f, 1f)]
        public float multiplyDistance;
        public ComputeType computeType;
        public RotateCorrectionType correctionType = RotateCorrectionType.none;
        [Header("- Object")]
        public Transform ClubPosition;
        [HideInInspector]
        public bool Mapping_Start = false;

        /// <summary>
        /// Set by RecordingStart; DataTimer polls it to switch the mapper into recording once.
        /// </summary>
        private bool _recording = false;
        private float _time = 0f;
        private float _preTime = 0f;
        private float _totalTime = 0f;
        private float _topTime = 0f;
        /// <summary>
        /// Snapshot of the previous swing's results, taken by RecordInitialize and restored by
        /// RollBackRecord when CompleteCurve finds too little data.
        /// </summary>
        float preTotalTime, preTime, preDownTime, preTopTime;
        private float _preRollAngle = 0f;

        public float impactTime;

		private static string keyData;
		private FirebaseAuth auth = null;

		float preSpeed = 0, preClubAngle = 0;

        public string stageNo, holeNo, gamePar, gameScore;
        public static int gameNo;
        public int mainScore, oppoScore;
        public int swingLength = 0;

        System.Text.StringBuilder debugLog = new System.Text.StringBuilder();
        public static SwingCurve instance = null;
        [HideInInspector]
        public float checkTopLimit;
        [HideInInspector]
        public bool checkTop = false;
        /// <summary>
        /// Inverse of the rotation seen on the first sample after Calibrate, captured in OnPop.
        /// </summary>
        public Quaternion _calibRotation = Quaternion.identity;
		public Quaternion _curRotation;
        public Quaternion _toRotation = Quaternion.identity;

        [HideInInspector]
        public Vector3 CorrectionRotate = Vector3.zero;
        [Range(1f, 5f)]
        public float Exaggeration = 1f;
        [Range(1f, 5f)]
        public float DownExaggeration = 1f;
        [Header("- Mapping Variables")]
        public bool callibrate = true;
        private Quaternion InitAngle = Quaternion.identity;
        private UnityEngine.Vector3 InitAccel = UnityEngine.Vector3.zero;
        [HideInInspector]
        public Vector3 axis = Vector3.zero;

        /// <summary>
        /// Latest raw orientation popped from the sample queue; the background task hands it to
        /// swingAnalyser.SwingAnalize.
        /// </summary>
        Quaternion _rotation = Quaternion.identity;
        Vector3 accelVector = Vector3.zero;
        Vector3 angleAccelVector = Vector3.zero;
        /// <summary>
        /// Running sum of accel y over samples that arrive while more than 13 remain queued;
        /// clamped when computeType is UseMaxAfterVelocityMultiply.
        /// </summary>
        float VelocityDisplacement = 0f;

        public float topAngle , preTopAngle;
        public float clubAngle, maxAngle, preMaxAngle;

        public Vector3 PreGyro, PreAccel;
        public float ImpactGyrox, ImpactAccelY;
        public Vector3 preDownVector = Vector3.down;

        public bool BallImapct = false;

        public bool recordEnd = false;

		public int queuecount = 0;

        public float maxUpVelocity = 0;
        public float maxDownVelocity = 0;
        public float maxUpTime = 0;
        public float maxDownTime = 0;
        public float animatorTopTime = 0;
        public bool curvecompleted = false;

        public bool lineRendering = false;

        public float moveAverage, variousAverage;

		public int recordClub = 0;

		string tempSwingData;
		public int type = 0;	// type 0=최초 발성 1=임팩트 2=마지막

		DirectoryInfo di = null;

		WebSwingDataClass WebDataClass = null;
		string WebJsonData;

		public AnimationCurve pathanglecurve = new AnimationCurve();
        public AnimationCurve faceanglecurve = new AnimationCurve();
        /// <summary>
        /// Roll angles that bound the impact window read from the downswing map; for the other hand
        /// TestAnalyzeCurve uses their negatives.
        /// </summary>
        public float startAngle = -4f;
        public float endAngle = 4f;
        public float _pathAngle = -10f;
        /// <summary>
        /// _impactT and _totalT are the impact-window start time and length; TestAnalyzeCurve
        /// overwrites both on every run.
        /// </summary>
        public float _impactT = 1.17f;
        public float _totalT = 0.01f;
        public float PathXZcorrection = 0.6f;
        Quaternion quat = Quaternion.identity;
        Quaternion startQuar = Quaternion.identity;
        Quaternion endQuar = Quaternion.identity;
        Quaternion currQuar = Quaternion.identity;
        public Vector3 start = Vector3.zero;
		public Vector3 end = Vector3.zero;
		/// <summary>
		/// Roll angle at which the attack time is read from the downswing map for speed and face
		/// angle.
		/// </summary>
		public float AttackRollAngle = 0f;
		bool _analyzed = false;
        Vector3 _inPos = Vector3.zero;
        Vector3 _outPos = Vector3.zero;
        Vector3 _hitDir = Vector3.zero;
        public float _faceAngle = 0f;
        public float _testPathAngle = 0f;

        float _attackFaceAngle;
        float _firstFaceAngle;
        float _setUpFaceAngle;
        float _velocity = 0;
        float temp_face;
        public float speedCorrection = 1f;
        /// <summary>
        /// Enters head speed as (160 + 5·heightCorrection)/170; the default 2 gives exactly 1.
        /// </summary>
        public int heightCorrection = 2;

        public float _ARollAngle = 0f;

        public float _IRollAngle = 0f;

        public float _IClubAngle = 0f;

        public float _AClubAngle;

        Quaternion quat_ = Quaternion.identity;

		public float tempCorrection = 1;

		public FbManager fbManager_;

        public float testtme;


        public float currTime;
        float SaturationCorrection;

        /// <summary>
        /// Reset at the start of CompleteCurve and counted there between the top and just after
        /// impact.
        /// </summary>
        public int Gyro_z_saturation_count = 0;

        public int Accel_x_saturation_count = 0;
        public float num;

        /// <summary>
        /// Raw impact speed from CalcluateVelocity(float); set to 0 if that calculation throws.
        /// </summary>
        public float ImpactVelocity_Rawdata;

        public float HeadVelocity;
        public float MaxVelocity;
        public float MaxVelRollangle;
        /// <summary>
        /// Result of MaxSpeedCompare: 0, ±1 or ±2 as described on that method.
        /// </summary>
        public int speedAIswitch;

        public QtManager QtManager_;


        public string SaveTime;
        Stopwatch DataStopWatch = new Stopwatch();
        Stopwatch RecordStopWatch = new Stopwatch();

        /// <summary>
        /// Loaded from PlayerPrefs in Awake; when negative, TestAnalyzeCurve subtracts it from the
        /// reported path angle, which raises it.
        /// </summary>
        public float Calibration_Coe;
        public bool Calibration_flag;
        public bool Path_InToOut_flag;
        public bool Path_OutToIn_flag;
        public bool faceOpen_flag;
        public bool faceClose_flag;
        public float Path_CalibrationMesage_count;
        public float Path_InToOut_count;
        public float Path_OutToIn_count;
        public float Face_Open_Count;
        public float Face_Close_Count;

        public Vector3 Accel;
        public Vector3 Gyro;

        /// <summary>
        /// Per-sample orientation, accel and gyro keyed by time since the cut start. The Evaluate
        /// methods walk them in enumeration order and expect ascending keys, which is the order
        /// CompleteCurve and LoadJson add them in.
        /// </summary>
        public Dictionary<float, Quaternion> AngleList = new Dictionary<float, Quaternion>();
        public Dictionary<float, Vector3> AccelList = new Dictionary<float, Vector3>();
        public Dictionary<float, Vector3> GyroList = new Dictionary<float, Vector3>();

        public Quaternion controlPoint1 = new Quaternion(-0.1340886f, 0.2745293f, 0.4443269f, 0.8400955f);
        public Quaternion controlPoint2 = new Quaternion(-0.5438246f, -0.4485084f, -0.5213671f, 0.4781586f);
        public float cp1Length = 1f;
        public float cp2Length = 1f;

        public float addressPathAngle;
        public DistanceCoeCurve DistanceCurve;

        public bool onAddress = false;

		public SwingDataClass ClassData
		{
			get
			{
				return classData_;
			}
		}

		/// <summary>
		/// Read on each pass by the background task. The setter logs every change, with the calling
		/// method, to a file under the project's Editor folder and ignores logging failures.
		/// </summary>
		private bool _onMapping = false;
		public bool onMapping
		{
			get
			{
				return _onMapping;
			}
			set
			{
				if (_onMapping != value)
				{
					try
					{
						string logPathOnMap = Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt");
						// StackTrace(1) skips the setter's own frame, so frame 0 is the caller.
						string callerMethod = new StackTrace(1, false).GetFrame(0)?.GetMethod()?.Name ?? "?";
						string callerType = new StackTrace(1, false).GetFrame(0)?.GetMethod()?.DeclaringType?.Name ?? "?";
						BleScanFileLogger.Append(logPathOnMap,
							$"[{DateTime.Now:HH:mm:ss.fff}] [onMapping] {_onMapping}→{value} caller={callerType}.{callerMethod}\n");
					}
					catch { }
				}
				_onMapping = value;
			}
		}
		/// <summary>
		/// Set by OnPop when it took a sample and cleared by the background task after analysing
		/// it, so a popped sample is analysed and recorded at most once.
		/// </summary>
		bool datarecording = false;
		public float _rollAngle;
		public float rollAngle
		{
			get
			{
				return _rollAngle;
			}
			set
			{
				_rollAngle = value;
			}
		}
        public bool onCursor = false;

        /// <summary>
        /// Seconds between samples, copied from element 4 of each sample; the background task also
        /// uses it as its polling period.
        /// </summary>
        public float _intervalTime = 0f;
		public float IntervalTime
		{
			get
			{
				return _intervalTime;
			}
			set
			{
				_intervalTime = value;
			}
		}

        private Quaternion startquar;
        /// <summary>
        /// True once the sample backlog has been trimmed for the current mapping session; reset
        /// whenever onMapping is false.
        /// </summary>
        bool _mappingBacklogCleared = false;

        public float STARTTIME = 0;
        public bool topPoint = false;

        bool acclTop = false;


        public float startTimeForCamera;
        float shaftCorrection = 0;

        /// <summary>
        /// Loop flag for the background task; OnDisable clears it to end the loop.
        /// </summary>
        public bool Calculating = true;
        /// <summary>
        /// Guards the four queues below between the background task, Initialize and CompleteCurve.
        /// </summary>
        public object mutex = new object();
        /// <summary>
        /// The four queues are always enqueued, dequeued and cleared together, so entry n in each
        /// describes the same sample. Each key is that sample's interval, not its absolute time.
        /// </summary>
        public Queue<KeyValuePair<float, Quaternion>> AngleQueue = new Queue<KeyValuePair<float, Quaternion>>();
        public Queue<KeyValuePair<float, Vector3>> AccelQueue = new Queue<KeyValuePair<float, Vector3>>();
        public Queue<KeyValuePair<float, Vector3>> GyroQueue = new Queue<KeyValuePair<float, Vector3>>();
        public Queue<KeyValuePair<float, float>> dpQueue = new Queue<KeyValuePair<float, float>>();

		/// <summary>
		/// Starts SwingRecord recording after a short delay, when a SwingRecord is linked.
		/// </summary>
		public void WinStartRecordingMonitor()
		{
			if (swingRecord != null)
				StartCoroutine(WinRecordingStartCoroutine());
		}
		private IEnumerator WinRecordingStartCoroutine()
		{
			// Waits 0.15 s of real time, unaffected by Time.timeScale, before starting the
			// recorder.
			yield return new WaitForSecondsRealtime(0.15f);
			if (swingRecord != null)
			{
				try
				{
					string logPath = Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt");
					BleScanFileLogger.Append(logPath,
						$"[{DateTime.Now:HH:mm:ss.fff}] [SwingCurve] WinRecordingStartCoroutine -> calling RecordingStart() (wasRecording={swingRecord.isRecording})\n");
				}
				catch { }
				swingRecord.RecordingStart();
			}
		}

		/// <summary>
		/// Runs before Start. It registers the static instance, then resolves scene objects and
		/// loads saved calibration values. A missing "PlayerClub" object throws here.
		/// </summary>
		private void Awake()
		{
			instance = this;

			try
			{
				auth = FirebaseAuth.DefaultInstance;
				var app = Firebase.FirebaseApp.DefaultInstance;
				app.Options.DatabaseUrl = new System.Uri("https://YOUR_FIREBASE_PROJECT.firebaseio.com/");
			}
			catch (System.Exception e)
			{
				// Android AAR + Firebase.Auth 등 네이티브 클래스가 없으면 Awake에서 null/예외 → 이후 Start/Update가 안 돌아 스윙 기록이 전혀 안 됨.
				UnityEngine.Debug.LogWarning("[SwingCurve] Firebase 초기화 건너뜀(네이티브 미로드): " + e.Message);
			}

			entityType = "Record";

            JsonData = "";
            this.PlayerClub = GameObject.Find("PlayerClub").GetComponent<PlayerClub>();

            if (swingString != null)
                recordData = swingString.text;

			if (IMU == null)
			{
				if (GameObject.FindGameObjectWithTag("IMU") != null && GameObject.FindGameObjectWithTag("IMU").GetComponent<MPU9250>() != null)
				{
					IMU = GameObject.FindGameObjectWithTag("IMU").GetComponent<MPU9250>();
				}

			}

            // Unset keys read as 0, so a first run has no calibration coefficient and all flags
            // off.
            Calibration_Coe = PlayerPrefs.GetFloat(CALIBRATIONCOE);
            Calibration_flag = PlayerPrefs.GetInt(CALIBRATIONFLAG) != 0;
            faceOpen_flag = PlayerPrefs.GetInt(FACEOPENFLAG) != 0;
            faceClose_flag = PlayerPrefs.GetInt(FACECLOSEFLAG) != 0;
		}

        /// <summary>
        /// Order matters: ClubPosition must be found before Calibrate, because Calibrate runs
        /// Initialize, which sets its pose.
        /// </summary>
        void Start()
        {
            fbManager_ = GameObject.Find("FbManager").GetComponent<FbManager>();
            swingRecord = SwingRecord.instance;

            if (DistanceCurve == null)
            {
                // PlayMode에서도 찾도록 FindObjectOfType → Resources.FindObjectsOfTypeAll 순으로 시도
                DistanceCurve = UnityEngine.Object.FindObjectOfType<DistanceCoeCurve>();
                if (DistanceCurve == null)
                {
                    // FindObjectsOfTypeAll also returns inactive objects, so it can find a curve
                    // the first lookup misses.
                    DistanceCoeCurve[] all = UnityEngine.Resources.FindObjectsOfTypeAll<DistanceCoeCurve>();
                    if (all != null && all.Length > 0)
                        DistanceCurve = all[0];
                }
            }

            ClubPosition = GameObject.Find("ClubPosition").transform;
            _rollAngle = 0;
            swingAnalyser._clubAngle = 0;
            RawDataQueueClear();
            Calibrate();

			// A stored "Handed" of "Left" loads the left sample; any other value, including none,
			// loads the right one.
			if (PlayerPrefs.GetString("Handed") == "Left")
				LoadSampleData(true);
			else
				LoadSampleData(false);

        }

		/// <summary>
		/// Ends the background loop at its next check of Calculating.
		/// </summary>
		private void OnDisable()
		{
			Calculating = false;
		}

        /// <summary>
        /// Starts the sampling loop; the returned task is held only in a local.
        /// </summary>
        public void taskTester2()
        {
            Calculating = true;
            var task = SwingCalculateTask();
        }

        /// <summary>
        /// Runs the sampling loop on a thread-pool thread. It busy-waits on a stopwatch, and each
        /// time the period has passed it takes one sample from QtManager.quats1. It maps that
        /// sample while onMapping is set, or tracks the address pose while onAddress is set.
        /// Recorded samples go into the four queues under mutex.
        /// </summary>
        async System.Threading.Tasks.Task SwingCalculateTask()
        {
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                var sw = new Stopwatch();
                sw.Start();
                // The first period is 4 ms; afterwards it is the latest interval in ms, truncated,
                // so 0.0105 s gives 10 ms. With an interval of 0, every pass of the loop fires.
                long nextFrame = 4;
                long elapsed = 0;
                while (Calculating)
                {
                    if (nextFrame <= elapsed)
                    {
                        sw.Reset();
                        sw.Start();
                        nextFrame = (long)(_intervalTime * 1000);
                        elapsed -= nextFrame;
                        // Nothing is processed while no BLEManager exists.
                        if (BLEManager.instance != null)
						{
                            // A disconnecting device discards any partly recorded swing.
                            if(BLEManager.instance.isDisconnecting && AngleQueue.Count > 0)
							{
                                AngleQueue.Clear();
                                AccelQueue.Clear();
                                GyroQueue.Clear();
                                dpQueue.Clear();
                            }
                            if (!onMapping)
								_mappingBacklogCleared = false;
                            if (onMapping)
                            {
                                // On entering mapping, all but the newest two samples are dropped,
                                // so the mapper starts from current data rather than a backlog.
                                if (!_mappingBacklogCleared)
                                {
                                    _mappingBacklogCleared = true;
                                    Queue<float[]> quats = QtManager.instance.quats1;
                                    Monitor.Enter(quats);
                                    try
                                    {
                                        while (quats.Count > 2) quats.Dequeue();
                                    }
                                    finally
                                    {
                                        Monitor.Exit(quats);
                                    }
                                }
                                // Holding mutex keeps Initialize and CompleteCurve from clearing
                                // or draining the queues between the enqueue calls below.
                                Monitor.Enter(mutex);
                                try
                                {
                                    OnPop(QtManager.instance.quats1);
                                    if (datarecording)
                                    {
                                        // Produces _toRotation from the popped rotation; the
                                        // velocity and distance outputs are discarded here.
                                        swingAnalyser.SwingAnalize(_rotation, out _toRotation, out var velocityVector, out var distanceVector);
                                        QtManager.instance.pre_x_accel = Accel.x;
                                        if (swingRecord.OnRecording)
                                        {
                                            // IMU.time accumulates recorded seconds and is reset
                                            // to 0 by calibration in OnPop.
                                            IMU.time += _intervalTime;

                                            AngleQueue.Enqueue(new KeyValuePair<float, Quaternion>(_intervalTime, _toRotation));
                                            AccelQueue.Enqueue(new KeyValuePair<float, Vector3>(_intervalTime, Accel));
                                            GyroQueue.Enqueue(new KeyValuePair<float, Vector3>(_intervalTime, Gyro));
                                            dpQueue.Enqueue(new KeyValuePair<float, float>(_intervalTime, Accel.y));
                                            swingRecord.RecordExcute(_rollAngle, angleAccelVector, accelVector, IMU.LimitUnit, Accel.y, clubHand);
                                        }
                                        else if (AngleQueue.Count > 0)
                                        {
                                            // Samples left over once recording has stopped are
                                            // dropped.
                                            AngleQueue.Clear();
                                            AccelQueue.Clear();
                                            GyroQueue.Clear();
                                            dpQueue.Clear();
                                        }
                                        // Cleared so the next pass records only after OnPop has
                                        // taken a new sample.
                                        datarecording = false;
                                    }
                                }
                                finally
                                {
                                    Monitor.Exit(mutex);
                                }
                            }
                            else if (onAddress)
                            {
                                // In address mode only the newest sample matters: older ones are
                                // dropped and that one is popped, without recording.
                                Queue<float[]> quats = QtManager.instance.quats1;
                                Monitor.Enter(quats);
                                try
                                {
                                    while (quats.Count > 1) quats.Dequeue();
                                }
                                finally
                                {
                                    Monitor.Exit(quats);
                                }
                                OnPop(quats);
                              
                            }

                        }
                    }
                    else
                    {
                        elapsed = sw.ElapsedMilliseconds;
                    }
                }
                sw.Stop();
                sw.Reset();
                sw = null;
            });


        }

		/// <summary>
		/// Resets the animator to its start and the club to a fixed 45° pitch.
		/// </summary>
		public void Initialize_Club()
		{
            
            swingMapper.largeShotAnimator.normalizedTime = 0;
            ClubPosition.localRotation = Quaternion.Euler(45f, 0f, 0f);
        }

        /// <summary>
        /// Returns orientation state to neutral, poses the club for the current club kind, empties
        /// the capture queues and clears per-swing analysis values. Calibrate calls it before
        /// arming a new zero reference.
        /// </summary>
        public void Initialize()
        {

            _calibRotation = Quaternion.identity;
            _toRotation = Quaternion.identity;
            _curRotation = Quaternion.identity;
            accelVector = Vector3.zero;
            angleAccelVector = Vector3.zero;

            swingAnalyser.preVector = Vector3.up;
            preDownVector = Vector3.down;

            if (ClubPosition != null)
            {
                if (IMU.Putter)
                {
                    ClubPosition.localRotation = Quaternion.Euler(0f, 0f, 0f);
                }
                else if (IMU.OLDCLUB)
                {
                    ClubPosition.localRotation = Quaternion.Euler(322, 90, 0f);
                }
                else
                {
                    // Other clubs pitch by the accel tilt in the y-z plane: accel y = 1 and z = 1
                    // give atan2(1, 1) = 45°.
                    ClubPosition.localRotation = Quaternion.Euler(GetAngleYZ(), 0f, 0f);
                }
                ClubPosition.localPosition = Vector3.zero;

                // The club pose is also handed to QtManager as its starting orientation.
                QtManager.instance.quat1 = ClubPosition.localRotation;

            }
            // The queues are cleared under mutex so the background task cannot be halfway through
            // enqueuing a sample; the recorder is reset only when data was present.
            lock (mutex)
            {
                if (AngleQueue.Count > 0)
                {
                    AngleQueue.Clear();
                    AccelQueue.Clear();
                    GyroQueue.Clear();
                    dpQueue.Clear();
                    swingRecord.RecordInitialize();
                }
            }
            DataInit();

            datarecording = false;
        }

		/// <summary>
		/// Works like Initialize but leaves ClubPosition alone and sets QtManager's orientation to
		/// identity. It clears the queues without taking mutex, then re-arms calibration and clears
		/// Mapping_Start.
		/// </summary>
		public void Initialize_cursor()
		{
            _calibRotation = Quaternion.identity;
            _toRotation = Quaternion.identity;
            _curRotation = Quaternion.identity;
            accelVector = Vector3.zero;
            angleAccelVector = Vector3.zero;

            swingAnalyser.preVector = Vector3.up;
            preDownVector = Vector3.down;
                QtManager.instance.quat1 = Quaternion.identity;

            if (AngleQueue.Count > 0)
            {
                AngleQueue.Clear();
                AccelQueue.Clear();
                GyroQueue.Clear();
                dpQueue.Clear();
                swingRecord.RecordInitialize();
            }
            DataInit();

            datarecording = false;


            callibrate = true;

            Mapping_Start = false;
        }

        /// <summary>
        /// Zeroes the analyser's angles and flags, the local accel and BLEManager's address accel;
        /// BLEManager.instance must exist.
        /// </summary>
        public void DataInit()
        {
            swingAnalyser._clubAngle = 0;
            swingAnalyser.pathAngle = 0;
            _rollAngle = 0;
            swingAnalyser.checkRotation = 0f;
            swingAnalyser.checkBallFlight = false;
            Accel = Vector3.zero;

			BLEManager.instance.addressAccelX = 0;
			BLEManager.instance.addressAccelY = 0;
			BLEManager.instance.addressAccelZ = 0;
        }

        /// <summary>
        /// Pops one sample and unpacks it. Elements 0–3 are the quaternion x, y, z, w; element 4 is
        /// the interval in seconds; 5–7 are accel and 8–10 gyro. Any exception inside, such as from
        /// a shorter array, is swallowed and datarecording is still set, so the background task
        /// then analyses whatever fields were updated.
        /// </summary>
        public void OnPop(Queue<float[]> quats)
		{
            float[] quat = null;
			quat = GetQuats(quats);
			if (quat != null)
			{
				try
				{
					_rotation.x = quat[0];
					_rotation.y = quat[1];
					_rotation.z = quat[2];
					_rotation.w = quat[3];

					Accel.x = quat[5]; // Accel 数值取自于quat数组的第5位
					Accel.y = quat[6]; // Accel 数值取自于quat数组的第6位
					Accel.z = quat[7]; // Accel 数值取自于quat数组的第7位

                    Gyro.x = quat[8];
                    Gyro.y = quat[9];
                    Gyro.z = quat[10];

					_intervalTime = quat[4];

					// This block runs only while more than 13 further samples wait in the queue.
					if (13 < quats.Count) 
					{
                        if(swingRecord.OnRecording == true)
						{
							float correction = 0;
							if (0.025f < Mathf.Abs(Accel.magnitude - 1f))
							{
								correction = _intervalTime * 9.8f * Mathf.Sign(quat[9]) * Mathf.Abs(Accel.magnitude - 1f);
							}
							if (clubHand)
							{
								if (swingRecord.topPoint)
								{
									if (accelVector.x < 0)
									{
										accelVector.x = 0;
									}
									accelVector.x -= correction;
								}
								else if (IMU.time < 0.25f)
								{
									if (0 < correction)
									{
										accelVector.x -= correction;
									}
								}
								else
								{
									accelVector.x -= correction;
								}
							}
							else
							{
								if (swingRecord.topPoint)
								{
									if (accelVector.x > 0)
									{
										accelVector.x = 0;
									}
									accelVector.x += correction;
								}
								else if (IMU.time < 0.25f)
								{
									if (0 > correction)
									{
										accelVector.x += correction;
									}
								}
								else
								{
									accelVector.x += correction;
								}
							}
							accelVector = Accel;
						}

                        Vector3 moveVector = Vector3.zero;

                        VelocityDisplacement += Accel.y;

                        // Example: maxPosition 0.5 and multiplyPosition 0.25 clamp the sum to ±2.
                        if (computeType == ComputeType.UseMaxAfterVelocityMultiply)
                        {
                            VelocityDisplacement = Mathf.Clamp(VelocityDisplacement, -maxPosition / multiplyPosition, maxPosition / multiplyPosition);
                        }

                        switch (computeType)
						{
                            case ComputeType.UseVelocity:
                            case ComputeType.UseVelocityMultiply:
                            case ComputeType.UseMaxAfterVelocityMultiply:
                                moveVector.x = VelocityDisplacement;
                                break;
                            default:
                                moveVector.x = Accel.y;
                                break;
                        }
                        moveVector.y = Mathf.Abs(moveVector.x) * multiplyHeight;
                        moveVector.z = Mathf.Abs(moveVector.x) * multiplyDistance;
                    }

                    // Calibration takes effect on the first sample after Calibrate. The inverse of
                    // that rotation becomes the zero reference, roll, club and path angles and
                    // IMU.time restart at 0, and the flag is cleared so this happens once per
                    // request.
                    if (callibrate)
                    {
						_calibRotation = Quaternion.Inverse(_rotation);

						if (IMU.Putter)
						{
							// For a putter the reference also includes the axis offset in Euler
							// degrees.
							_calibRotation = Quaternion.Inverse(_rotation * Quaternion.Euler(axis));
						}

						swingAnalyser.preAngle = 0;
						swingAnalyser.morePreAngle = 0;
						_rollAngle = 0;
						swingAnalyser._clubAngle = 0;
                        swingAnalyser.pathAngle = 0f;
						IMU.time = 0f;

                        swingAnalyser.checkRotation = 0f;
                        swingAnalyser.checkStart = false;

                        callibrate = false;
                    }
                }
				catch (Exception)
				{
                }
				datarecording = true;
                quat = null;
            }
        }

		/// <summary>
		/// Dequeues under a lock on the queue object itself, the same lock the background task
		/// takes when trimming; returns null when the queue is empty.
		/// </summary>
		public float[] GetQuats(Queue<float[]> quats)
		{
			lock (quats)
			{
				if (quats.Count > 0)
					return quats.Dequeue();
				else
					return null;
			}
		}

		/// <summary>
		/// Clears the four queues without taking mutex.
		/// </summary>
		public void RawDataQueueClear()
		{
			if (AngleQueue.Count > 0)
			{
				AngleQueue.Clear();
				AccelQueue.Clear();
				GyroQueue.Clear();
				dpQueue.Clear();
			}
		}



		/// <summary>
		/// Arms recalibration; OnPop captures the actual zero reference on the next sample.
		/// Mapping_Start is cleared.
		/// </summary>
		public void Calibrate()
		{
            Initialize();
			callibrate = true;

			Mapping_Start = false;
		}

		/// <summary>
		/// Tilt in degrees of the current accel in the y-z plane: y = 0, z = 1 gives 0°, and y = 1,
		/// z = 0 gives 90°.
		/// </summary>
		public float AddressAngleYZ { get { return Mathf.Atan2(Accel.y, Accel.z) * 180 / Mathf.PI; } }
		public float AddressAngleZX { get { return Mathf.Atan2(Accel.z, Accel.x) * 180; } }
		/// <summary>
		/// Tilt in degrees in the x-z plane, by the same rule with x in place of y.
		/// </summary>
		public float AddressAngleXZ { get { return Mathf.Atan2(Accel.x, Accel.z) * 180 / Mathf.PI; } }


		public float GetAngleYZ() { return Mathf.Atan2(Accel.y, Accel.z) * 180 / Mathf.PI; }
		public float GetAngleZX() { return Mathf.Atan2(Accel.z, Accel.x) * 180; }
		public float GetAngleXZ() { return Mathf.Atan2(Accel.x, Accel.z) * 180 / Mathf.PI; }

        public float GetAngleYZ(Quaternion accel) { return Mathf.Atan2(accel.y, accel.z) * 180 / Mathf.PI; }
        public float GetAngleXZ(Quaternion accel) { return Mathf.Atan2(accel.x, accel.z) * 180; }
        public float GetAngleZX(Quaternion accel) { return Mathf.Atan2(accel.z, accel.x) * 180 / Mathf.PI; }


		/// <summary>
		/// true picks the left-handed asset. swingString is set too, so LoadJson() with no argument
		/// reloads the same sample.
		/// </summary>
		public void LoadSampleData(bool hand)
		{
			if(hand)
			{
				swingString = LeftswingString;
				LoadJson(LeftswingString.text);
			}
			else
			{
				swingString = RightswingString;
				LoadJson(RightswingString.text);
			}
		}
		/// <summary>
		/// Same as LoadSampleData but with the chip-shot assets.
		/// </summary>
		public void LoadSampleDataChipShot(bool hand)
		{
			if (hand)
			{
				swingString = LeftChipshotString;
				LoadJson(LeftChipshotString.text);
			}
			else
			{
				swingString = RightChipshotString;
				LoadJson(RightChipshotString.text);

			}
		}


		public void LoadAllData()
		{
			StartCoroutine(LoadData());
		}

		/// <summary>
		/// Waits one frame, then reads up to fifteen recordings from the Recordings folder,
		/// creating the folder if needed. Files are sorted by name and read from the end, so with
		/// 20 files, indices 19 down to 5 are read under keys SwingData0 to SwingData14. An empty
		/// file is skipped but still uses up its key number.
		/// </summary>
		private IEnumerator LoadData()
		{
			yield return null;

			SwingDataAnalysis.Clear();
			di = new DirectoryInfo(UnityEngine.Application.persistentDataPath + "/Recordings");

			if (!di.Exists)
				di.Create();

			FileInfo[] files = di.GetFiles("*.json");

			if (files.Length > 0)
			{
				Array.Sort(files, (FileInfo file1, FileInfo file2) =>
				{
					return file1.Name.CompareTo(file2.Name);
				});

				// i stops above files.Length − 16, giving at most 15 files; the 0 <= i check
				// covers folders with fewer files.
				for (int i = files.Length - 1; i > files.Length - 10 - 6; i--)
				{
					if (0 <= i)
					{
						string SwingDataToJSon = File.ReadAllText(UnityEngine.Application.persistentDataPath + "/Recordings/" + files[i].Name);
						if (0 < SwingDataToJSon.Length && 0 <= i)
						{
							SwingDataAnalysis.Add(dataKey + (files.Length - i - 1).ToString(), SwingDataToJSon);

						}
					}
				}
			}

		}

		/// <summary>
		/// With reverse true the comparison is used as written; with false it is negated, so
		/// ReverseCheck(a &lt; b, false) is true when a &gt;= b, ties included. Callers pass the
		/// hand flag to mirror a search.
		/// </summary>
		private bool ReverseCheck(bool formula, bool reverse)
		{
			if (reverse)
				return formula;
			else
				return !formula;
		}

		private float reverseResult(float formula, bool reverse)
		{
			if (reverse)
				return formula;
			else
				return -formula;
		}

		/// <summary>
		/// Saves the current results for RollBackRecord, then zeroes them for a new take.
		/// _totalTime and _topTime are saved but not reset here.
		/// </summary>
		public void RecordInitialize()
		{
			preTotalTime = _totalTime;
			preTopAngle = topAngle;
			preTopTime = _topTime;
			preMaxAngle = maxAngle;
			preClubAngle = clubAngle;
            preSpeed = attackspeed;

            preTime = 0f;
			topAngle = 0;
            topPoint = false;
            maxAngle = 0;
            morePreAngle = _preRollAngle = 0;
			maxSpeed = 0;

			downSwingStart = false;

			preAccel = Vector3.zero;
			attackspeed = 0;

			clubAngle = 0;
			_time = 0f;
		}

		/// <summary>
		/// Elapsed milliseconds of the recording stopwatch.
		/// </summary>
		public float DEBUG_WATCH
		{
			get
			{
				return RecordStopWatch.ElapsedMilliseconds;
			}
		}


		/// <summary>
		/// Resets both stopwatches and starts DataTimer; the recording stopwatch runs only once
		/// RecordTimeStart is called.
		/// </summary>
		public void DataTimerCheckStart()
		{
			DataStopWatch.Reset();
			RecordStopWatch.Reset();
			StartCoroutine(DataTimer());
		}

		public void RecordTimeStart()
		{
			RecordStopWatch.Start();
		}

		/// <summary>
		/// Runs once per frame for 10 s of DataStopWatch time. On the first frame that finds
		/// _recording set, it turns on mapper recording and real-time mapping, once. At the end it
		/// raises OnRecordingTimeEnd and stops both stopwatches, whether or not recording began.
		/// </summary>
		public IEnumerator DataTimer()
		{
			DataStopWatch.Start();
			bool StartInit = false;

			while (true)
			{
				if (!StartInit)
				{
					if (_recording)
					{
						swingMapper.Recording = true;
						swingMapper.realtimeMapping = true;
						StartInit = true;
					}
				}

				if (DataStopWatch.ElapsedMilliseconds >= 10000)
				{
					break;
				}
                yield return null;
			}

			OnRecordingTimeEnd.Invoke();
			RecordStopWatch.Stop();
			DataStopWatch.Stop();
		}

		public float GetTimer { get { return DataStopWatch.ElapsedMilliseconds; } }

		/// <summary>
		/// The BLE overflow flags and ReplayEnd are cleared before the swingInfo check, so they are
		/// cleared even when the method returns early.
		/// </summary>
		public void RecordingStart()
		{
			BLEManager.instance.accel_over = false;
			BLEManager.instance.gyro_over = false;
			swingMapper.ReplayEnd = false;

			if (swingInfo == null)
				return;
			RecordInitialize();
			_recording = true;
		}

		/// <summary>
		/// Restores the snapshot taken by RecordInitialize.
		/// </summary>
		private void RollBackRecord()
		{
			_totalTime = preTotalTime;
			topAngle = preTopAngle;
			_topTime = preTopTime;
			maxAngle = preMaxAngle;
			clubAngle = preClubAngle;
			attackspeed = preSpeed;
		}

		/// <summary>
		/// Loads the other component's current sample into this one; nothing happens if it has
		/// none.
		/// </summary>
		public void SwapData(SwingCurve otherCurve)
		{
			if (otherCurve.swingString != null)
				LoadJson(otherCurve.swingString.text);
		}

		public void StaticLoadFromFile(TextAsset target)
		{
			if (target.text != null)
				LoadJson(target.text);
		}

		/// <summary>
		/// Replaces each curve with a new empty one rather than removing keys, so any outside
		/// reference to an old curve keeps its data. Data is marked disabled until a load finishes.
		/// halfDownSwingMap and GyroCorrectionMap are left as they are.
		/// </summary>
		public void ClearCurve()
		{
			_dataEnable = false;
			rollAngles = null;
			rollAngles = new AnimationCurve();

            ReplayAngles = null;
            ReplayAngles = new AnimationCurve();

            clubAngles = null;
			clubAngles = new AnimationCurve();
			displacements = null;
			displacements = new AnimationCurve();
			totalDisplacements = null;
			totalDisplacements = new AnimationCurve();
			clubVelocities = null;
			clubVelocities = new AnimationCurve();

			upswingMap = null;
			upswingMap = new AnimationCurve();
			downswingMap = null;
            downswingMap = new AnimationCurve();
            clubangleSwingMap = null;
			clubangleSwingMap = new AnimationCurve();
            quaternialSwingMap_x = null;
            quaternialSwingMap_x = new AnimationCurve();
            quaternialSwingMap_y = null;
            quaternialSwingMap_y = new AnimationCurve();
            quaternialSwingMap_z = null;
            quaternialSwingMap_z = new AnimationCurve();

        }

        /// <summary>
        /// Finds the orientation at a time by walking AngleList in order. An exact key returns its
        /// value, and a time between two keys slerps: keys 0.01 and 0.02 with time 0.015 give
        /// weight 0.5. The first interval runs from 0 with identity as its start. A time past the
        /// last key, or a negative one, returns the last value. An empty list returns identity,
        /// which TestAnalyzeCurve treats as "no sample".
        /// </summary>
        public Quaternion EvaluateQuaternion(float time)
        {
            Quaternion target = Quaternion.identity;
            Quaternion preTarget = Quaternion.identity;
            float preTime = 0;
            foreach (KeyValuePair<float, Quaternion> item in AngleList)
            {
                target = item.Value;

                if (time == item.Key)
                {
                    target = item.Value;
                    break;
                }
                else if (preTime < time && time < item.Key)
                {
                    float weight = (time - preTime) / (item.Key - preTime);
                    target = Quaternion.Slerp(preTarget, item.Value, weight);
                    break;
                }

                preTime = item.Key;
                preTarget = item.Value;
            }
            return target;
        }

        /// <summary>
        /// Same walk as EvaluateQuaternion over AccelList, with linear interpolation and zero as
        /// the start value; an empty list gives zero.
        /// </summary>
        public Vector3 EvaluateAccel(float time)
        {
            Vector3 target = Vector3.zero;
            Vector3 preTarget = Vector3.zero;

            float preTime = 0;
            foreach (KeyValuePair<float, Vector3> item in AccelList)
            {

                target = item.Value;

                if (time == item.Key)
                {
                    target = item.Value;

                    break;
                }
                else if (preTime < time && time < item.Key)
                {
                    float weight = (time - preTime) / (item.Key - preTime);

                    target = Vector3.Lerp(preTarget, item.Value, weight);
                    break;
                }

                preTime = item.Key;
                preTarget = item.Value;


            }
            return target;
        }
        /// <summary>
        /// Gyro counterpart of EvaluateAccel.
        /// </summary>
        public Vector3 EvaluateGyro(float time)
        {
            Vector3 target = Vector3.zero;
            Vector3 preTarget = Vector3.zero;

            float preTime = 0;
            foreach (KeyValuePair<float, Vector3> item in GyroList)
            {

                target = item.Value;

                if (time == item.Key)
                {
                    target = item.Value;

                    break;
                }
                else if (preTime < time && time < item.Key)
                {
                    float weight = (time - preTime) / (item.Key - preTime);

                    target = Vector3.Lerp(preTarget, item.Value, weight);
                    break;
                }

                preTime = item.Key;
                preTarget = item.Value;


            }
            return target;
        }

		/// <summary>
		/// Interpolates accel and gyro at a time with Vector3.Slerp, which blends direction and
		/// length separately, then converts them into an orientation for the given sensor range.
		/// </summary>
		public Quaternion EvaluateRecord(float time, QtManager.Res res)
        {
            Vector3 accelTarget = Vector3.zero;
            Vector3 accelPreTarget = Vector3.zero;

            float preTime = 0;
            foreach (KeyValuePair<float, Vector3> item in AccelList)
            {

                accelTarget = item.Value;

                if (time == item.Key)
                {
                    accelTarget = item.Value;

                    break;
                }
                else if (preTime < time && time < item.Key)
                {
                    float weight = (time - preTime) / (item.Key - preTime);

                    accelTarget = Vector3.Slerp(accelPreTarget, item.Value, weight);
                    break;
                }

                preTime = item.Key;
                accelPreTarget = item.Value;
            }

            Vector3 gyroTarget = Vector3.zero;
            Vector3 gyroPreTarget = Vector3.zero;

            preTime = 0;
            foreach (KeyValuePair<float, Vector3> item in GyroList)
            {

                gyroTarget = item.Value;

                if (time == item.Key)
                {
                    gyroTarget = item.Value;

                    break;
                }
                else if (preTime < time && time < item.Key)
                {
                    float weight = (time - preTime) / (item.Key - preTime);

                    gyroTarget = Vector3.Slerp(gyroPreTarget, item.Value, weight);
                    break;
                }

                preTime = item.Key;
                gyroPreTarget = item.Value;
			}

			converseQuat = Conversion(accelTarget, gyroTarget, res);
            return converseQuat;

        }


        /// <summary>
        /// Rescales raw readings by a factor per sensor range. It zeroes gyro z inside a dead band
        /// of 512 raw counts for one range and 64 for the others, then runs one Madgwick update
        /// with a 0.01 s step from the stored quat. Gyro_2000 drops accel altogether, and a range
        /// not listed passes the raw values through.
        /// </summary>
        private Quaternion Conversion(Vector3 accel, Vector3 gyro,  QtManager.Res res)
		{
            switch (res)
            {
                case QtManager.Res.Accel_2g_Gyro_250:
                    accel *= 0.00006103515625f;
                    if (Mathf.Abs(gyro.z) < 512)
                        gyro.z = 0;
                    gyro *= 0.00013315812f;
                    break;
                case QtManager.Res.Accel_4g_Gyro_2000:
                    accel *= 0.0001220703125f;
                    if (Mathf.Abs(gyro.z) < 64)
                        gyro.z = 0;
                    gyro *= 0.001065264869f;
                    break;
                case QtManager.Res.Accel_8g:
                    accel *= 0.000244140625f;
                    if (Mathf.Abs(gyro.z) < 64)
                        gyro.z = 0;
                    gyro *= 0.001065264869f;
                    break;
                case QtManager.Res.Accel_16g:
                    accel *= 0.00048828125f;
                    if (Mathf.Abs(gyro.z) < 64)
                        gyro.z = 0;
                    gyro *= 0.001065264869f;
                    break;
                case QtManager.Res.Gyro_2000:
                    accel = Vector3.zero;
                    if (Mathf.Abs(gyro.z) < 64)
                        gyro.z = 0;
                    gyro *= 0.001065264869f;
                    break;
                case QtManager.Res.Accel_2g_Gyro_2000:
                    accel *= 0.00006103515625f;
                    if (Mathf.Abs(gyro.z) < 64)
                        gyro.z = 0;
                    gyro *= 0.001065264869f;
                    break;
            }
            converseQuat = QtManager.instance.MadgwickAHRSupdateIMU(gyro, accel, 0.01f, quat);
            return converseQuat;
		}

        /// <summary>
        /// Time at which the upswing reached the given roll angle.
        /// </summary>
        public float EvaluateUpSwing(float angle)
        {
            return upswingMap.Evaluate(angle);
        }

        public float EvaluateDownSwing(float angle)
        {
            return downswingMap.Evaluate(angle);
        }


        /// <summary>
        /// Same lookups against an AI player's maps.
        /// </summary>
        public float EvaluateUpSwing(AiPlayerManager.AiSwingData aiSwingData_, float angle)
        {
            return aiSwingData_.UpSwingMap.Evaluate(angle);
        }

        public float EvaluateDownSwing(AiPlayerManager.AiSwingData aiSwingData_, float angle)
        {
            return aiSwingData_.DownSwingMap.Evaluate(angle);
        }

        public float EvaluateHalfSwing(float angle)
        {
            return halfDownSwingMap.Evaluate(angle);
        }

        /// <summary>
        /// Speed at a time: the velocity curve divided by 100, then for non-putters multiplied by
        /// the impact-X factor and by 1.2. A curve value of 3000 with an impact X of 79 gives 30 ·
        /// 0.5 · 1.2 = 18; an impact X of 109 or more skips the factor and gives 36.
        /// </summary>
        public float EvaluateVelocity(float time)
        {
            float evaluateValue = clubVelocities.Evaluate(time) / 100f;


            if (IMU.Putter == false)
            {

                float x_factor = 1f - (swingRecord.saveImpactClubX - X_ANGLE_BASE_CORRECTION) / X_ANGLE_DIVIDE_CORRECTION;

                if (x_factor > 0)
                {
                    return evaluateValue * x_factor * 1.2f;
                }
                else
                {
                    return evaluateValue * 1.2f;
                }
                
            }
            else
            {
                return evaluateValue;
            }
        }

        /// <summary>
        /// With clubHand set this is true when the top angle stays above −120°; otherwise it is
        /// true when the top angle stays below 120°.
        /// </summary>
        public bool CheckOverSwing
        {
            get
            {
                if (clubHand)
                {
                    if (-120f < topAngle)
                        return true;
                }
                else
                {
                    if (topAngle < 120f)
                        return true;

                    
                }
                return false;
            }
        }

		/// <summary>
		/// Rebuilds the derived curves for a loaded swing. It finds the top (most negative roll for
		/// hand true, most positive otherwise) and the opposite extreme. It then splits samples
		/// into the up and down maps at the top time and keeps velocity keys only where the angle
		/// moves in the expected direction.
		/// </summary>
		public void LoadedCompleteCurve(bool hand)
		{
			maxUpVelocity = 0;
			maxDownVelocity = 0;
			maxUpTime = 0;
			maxDownTime = 0;

			bool isDownswing = false;
			float preTime = 0;
			float angle, preAngle, maxAngle = 0;
			float time, angularVelocity, deltaTime;

			topAngle = 0;

			QtManager.instance.Gyro_X_Saturation_Count = 0;


            for (int i = 0; i < clubAngles.length; i++)
            {
                angle = (rollAngles[i].value);
                preTime = (rollAngles[i].time);

                if (ReverseCheck(angle < topAngle, hand))
                {
                    topAngle = angle;
                    _topTime = rollAngles[i].time;
                }

                if (ReverseCheck(maxAngle < angle, hand))
                    maxAngle = angle;
			}
            for (int i = 0; i < rollAngles.length; i++)
			{
				angle = (rollAngles[i].value);
				preTime = (rollAngles[i].time);

				if (ReverseCheck(angle < topAngle, hand))
				{
					topAngle = angle;
					_topTime = rollAngles[i].time;
				}

                if (ReverseCheck(maxAngle < angle, hand))
                    maxAngle = angle;
			}
            this.maxAngle = maxAngle;

            preTime = 0f;
			preAngle = 0f;

            if(rollAngles.length > 0)
            {
                preAngle = rollAngles[0].value;
                CalcluateVelocity(topAngle, 0f, _topTime);
                CalcluateVelocity(rollAngles[rollAngles.length - 1].value, topAngle, _totalTime - _topTime);
            }


            // The velocity curve starts at rest; a zero key is also placed at the top, where the
            // direction reverses.
            clubVelocities.AddKey(new Keyframe(0, 0));
            for (int i = 1; i < rollAngles.length; i++)
            {
                time = rollAngles[i].time;
                deltaTime = time - preTime;

                angle = rollAngles[i].value;
                angularVelocity = CalcluateVelocity(angle, preAngle, deltaTime);

                // Top-time keys are matched within ±0.0001 s. From that sample on, keys go to the
                // downswing map, which also gets the top's angle mapped to the top time.
                if (_topTime - 0.0001f < time && time < _topTime + 0.0001f)
                {
                    clubVelocities.AddKey(new Keyframe(_topTime, 0));
                    downswingMap.AddKey(new Keyframe(angle, _topTime));
                    isDownswing = true;
                }

                if (!isDownswing)
                    upswingMap.AddKey(new Keyframe(angle, time));
                else
                    downswingMap.AddKey(new Keyframe(angle, time));

                // For hand true, upswing velocity keys need a falling angle and downswing keys a
                // rising one; the hand flag mirrors this. maxSpeed keeps the largest downswing
                // value.
                if (isDownswing)
                {
                    if (ReverseCheck(angle > preAngle, hand))
                    {
                        clubVelocities.AddKey(new Keyframe(time, angularVelocity));

                        if (maxSpeed < angularVelocity)
                            maxSpeed = angularVelocity;
                    }
                }
                else if (!isDownswing && ReverseCheck(angle < preAngle, hand))
                {
                    clubVelocities.AddKey(new Keyframe(time, angularVelocity));
                }


                preTime = time;
                preAngle = angle;
            }

			// The raw keys are replaced by a fitted shape and then given smooth tangents;
			// totalDisplacements is reshaped against the impact time.
			MakeGraphCurve(ref clubVelocities);
			MakeSmoothCurve(ref clubVelocities);
			CorrectDisplacement(ref totalDisplacements, hand);

			_dataEnable = true;
        }
        
		/// <summary>
		/// Turns the captured queues into a swing. It drains all but the last queued sample into a
		/// raw roll-angle curve and time-keyed lists, finds a start point and the finish, and cuts
		/// and re-bases everything to that start. It then rebuilds the up and down maps, the speed
		/// curve and the saturation counts, and only then swaps the new objects into the public
		/// fields. With one sample or fewer, or nothing left after the cut, the previous results
		/// are restored instead.
		/// </summary>
		public void CompleteCurve(bool hand)
		{
            Dictionary<float, Quaternion> angleList = new Dictionary<float, Quaternion>();
            Dictionary<float, Vector3> accelList = new Dictionary<float, Vector3>();
            Dictionary<float, Vector3> gyroList = new Dictionary<float, Vector3>();

            maxUpVelocity = 0;
			maxDownVelocity = 0;
			maxUpTime = 0;
			maxDownTime = 0;

			AnimationCurve t_rollAngles = new AnimationCurve();
			AnimationCurve t_displacements = new AnimationCurve();
			AnimationCurve t_upswingMap = new AnimationCurve();
			AnimationCurve t_downswingMap = new AnimationCurve();

			float time = 0f;

            Gyro_z_saturation_count = 0;
            Accel_x_saturation_count = 0;

            t_upswingMap.AddKey(new Keyframe(0, 0));

            if (AngleQueue.Count <= 1)
            {
                RollBackRecord();
                return;
            }

            Vector3 angle_vector = Vector3.up;
            Vector3 pre_angle_vector = Vector3.up;

            float angle2 = 0;
            float angle1 = 0;

            queuecount = AngleQueue.Count;

            bool isDownswing = false;

            float finishAngle = 0;
            float finishTime = 0;
            float startTime = 0;
            float angle = 0;

            lock (mutex)
            {
            // Leaves one sample in each queue. Time begins at 0 and grows by each sample's
            // interval, so intervals of 0.01 s give times 0, 0.01, 0.02.
            while (AngleQueue.Count > 1)
			{
                KeyValuePair<float, float> dp = dpQueue.Dequeue();
                t_displacements.AddKey(time, dp.Value);
                KeyValuePair<float, Quaternion> angleSet = AngleQueue.Dequeue();
                KeyValuePair<float, Vector3> acclSet = AccelQueue.Dequeue();
                KeyValuePair<float, Vector3> gyroSet = GyroQueue.Dequeue();

                float intervalTime = angleSet.Key;
                angle_vector = angleSet.Value * Vector3.up;

                // The roll angle depends on the previous direction vector and the two previous
                // angles, so samples must be processed in order.
                angle = swingAnalyser.CalculateRollAngle(angle_vector, pre_angle_vector, angle1, angle2);

                // A zero interval repeats a time: the lists keep the first sample, and
                // AnimationCurve.AddKey does not add a second key at an existing time.
                if (!angleList.ContainsKey(time))
                {
                    angleList.Add(time, angleSet.Value);
                    accelList.Add(time, acclSet.Value);
                    gyroList.Add(time, gyroSet.Value);
                }

                t_rollAngles.AddKey(new Keyframe(time, angle));
				_totalTime = time;

                // finishAngle tracks the extreme opposite the top (largest roll for hand true) and
                // its time; topAngle tracks the top itself, starting from its current field value.
                if (ReverseCheck(finishAngle < angle, hand))
                {
                    finishAngle = angle;
                    finishTime = time;
                }

                if (ReverseCheck(angle < topAngle, hand))
                {
                    topAngle = angle;
                }

                angle2 = angle1;
                angle1 = angle;

                pre_angle_vector = angle_vector;
                time += intervalTime;
            }
            }

            Dictionary<float, Quaternion> cutAngleList = new Dictionary<float, Quaternion>();
            Dictionary<float, Vector3> cutAccelList = new Dictionary<float, Vector3>();
            Dictionary<float, Vector3> cutGyroList = new Dictionary<float, Vector3>();
            AnimationCurve cutRollAngles = new AnimationCurve();
            AnimationCurve cutReplayAngles = new AnimationCurve();
            AnimationCurve cutDisplacements = new AnimationCurve();

			// First guess at the start index: the last sample whose angle is within 0.01° of the
			// top angle.
			int _indexx = 0;
			for (int i = t_rollAngles.length - 1; 0 < i; i--)
            {
				float angleZ = t_rollAngles[i].value;
				if (angleZ - 0.01 < topAngle && topAngle < angleZ + 0.01)
				{
					_indexx = i;
					break;
				}
			}

            // For non-putters the start is instead the first jump of more than 0.45° between
            // neighbouring samples, moved back by 10% of its index, so a jump at index 50 starts
            // at 45. If no jump is found, the first guess stays. A putter starts at index 0.
            if (this.PlayerClub.defaultClub.clubType != ClubType.Putter)
            {
                for (int i = 0; i < t_rollAngles.length - 1; i++)
                {
                    float currAngle = t_rollAngles[i].value;
                    float nextAngle = t_rollAngles[i + 1].value;
                    if (Mathf.Abs(currAngle - nextAngle) > 0.45f)
                    {
                        i = i - (int)(i * 0.1f);
                        _indexx = i;
                        break;
                    }
                }
            }
            else
            {
                _indexx = 0;
            }

            float totalDeltaDis = 0;
            AnimationCurve cutTotalDisplacements = new AnimationCurve();
            float pp = 0;
            Queue<float> queueUp = new Queue<float>();
            Queue<float> queueDown = new Queue<float>();
            float upTime = 0;
            float downTime = 0;
            float relTime = 0;
            bool firstDown = true;
            int keyCount = 0;

            // All cut times below are relative to this start.
            startTime = t_rollAngles[_indexx].time;
            startTimeForCamera = startTime;

            for (int i = 0; i < t_rollAngles.length; i++)
            {
				if (startTime <= t_rollAngles[i].time)
				{
					relTime = t_rollAngles[i].time - startTime;
					pp = t_rollAngles[i].value;
					keyCount++;
					if (this.PlayerClub.defaultClub.clubType != ClubType.Putter)
					{
						cutReplayAngles.AddKey(relTime, pp);
						// For clubHand, samples past −30° after the top time and past +30° before
						// the end are held back in queues; every other sample goes straight into
						// the roll curve. ReplayAngles keeps them all.
						if (clubHand)
						{
							if (_topTime < relTime && pp < -30f)
							{
								queueUp.Enqueue(relTime);
								upTime = relTime;
							}
                            else if (_totalTime > relTime && pp > 30f)
                            {
								if (firstDown)
								{
									downTime = relTime;
									firstDown = false;
								}
								queueDown.Enqueue(relTime);
                            }
							else
							{
								cutRollAngles.AddKey(relTime, pp);
							}
						}
						else
						{
							cutRollAngles.AddKey(relTime, pp);
						}
					}
					else
					{
						cutRollAngles.AddKey(relTime, pp);
					}

					// Displacement keys share indices with roll-angle keys because both were added
					// at the same times.
					cutDisplacements.AddKey(t_displacements[i].time - startTime, t_displacements[i].value);
					totalDeltaDis += t_displacements[i].value;
					cutTotalDisplacements.AddKey(t_displacements[i].time - startTime, totalDeltaDis);
				}

                // Nothing after the finish sample is kept.
                if (finishTime <= t_rollAngles[i].time)
                {
                    break;
                }
            }

            // Held-back samples get evenly spaced values between the curve's value at the segment
            // start and at its end. Four upswing samples, with −30° at the top and −50° just after
            // the last held sample, get −35, −40, −45 and −50.
            if (this.PlayerClub.defaultClub.clubType != ClubType.Putter)
            {
                int countQueueUp = queueUp.Count;
                float preUpAngle = cutRollAngles.Evaluate(_topTime);
                float upMultiply = (cutRollAngles.Evaluate(upTime + 0.004f) - preUpAngle) / countQueueUp;
                for (int i = 0; i < countQueueUp; i++)
                {
                    preUpAngle += upMultiply;
                    cutRollAngles.AddKey(queueUp.Dequeue(), preUpAngle);
                }

                int countQueueDown = queueDown.Count;
                float preDownAngle = cutRollAngles.Evaluate(downTime);
                float downMultiply = (cutRollAngles.Evaluate(_totalTime) - preDownAngle) / countQueueDown;
                for (int i = 0; i < countQueueDown; i++)
                {
                    preDownAngle += downMultiply;
                    cutRollAngles.AddKey(queueDown.Dequeue(), preDownAngle);
                }
            }

            // The three lists were filled together, so their enumerators step in lockstep. The
            // time-0 orientation is kept as startquar, the reference pose for testAddressPath.
            Dictionary<float, Quaternion>.Enumerator angleEnum = angleList.GetEnumerator();
            Dictionary<float, Vector3>.Enumerator accelEnum = accelList.GetEnumerator();
            Dictionary<float, Vector3>.Enumerator gyroEnum = gyroList.GetEnumerator();
            AnimationCurve velocityCurve = new AnimationCurve();
            velocityCurve.AddKey(new Keyframe(0, 0));
            // keyCount from the cut loop sizes the record array. Each kept sample fills one entry
            // with its relative time, replay angle, raw readings and displacement.
            classData_.createKFDS(keyCount);
            int dataIndex = 0;
            while (angleEnum.MoveNext())
            {
                accelEnum.MoveNext();
                gyroEnum.MoveNext();
                KeyValuePair<float, Quaternion> angleItem = angleEnum.Current;
                KeyValuePair<float, Vector3> accelItem = accelEnum.Current;
                KeyValuePair<float, Vector3> gyroItem = gyroEnum.Current;

                if (angleItem.Key == 0f)
                {
                    startquar = angleItem.Value;
                }

                if (startTime <= angleItem.Key)
                {
                    float keyTime = angleItem.Key - startTime;
                    cutAngleList.Add(keyTime, angleItem.Value);
                    cutAccelList.Add(keyTime, accelItem.Value);
                    cutGyroList.Add(keyTime, gyroItem.Value);
                    classData_.KFDSinit(dataIndex, keyTime, cutReplayAngles.Evaluate(keyTime), angleItem.Value, accelItem.Value, gyroItem.Value, cutDisplacements.Evaluate(keyTime));
                    dataIndex++;
                    velocityCurve.AddKey(new Keyframe(keyTime, CalcluateVelocity_time(accelItem.Value.x, gyroItem.Value.z)));
                }

                if (finishTime <= angleItem.Key)
                {
                    break;
                }
            }

            _totalTime = finishTime - startTime;

            // The top is searched again on the cut curve so its time is relative to the start.
            topAngle = 0;
            for (int i = 0; i < cutRollAngles.length; i++)
            {
                if (ReverseCheck(cutRollAngles[i].value < topAngle, hand))
                {
                    topAngle = cutRollAngles[i].value;
                    _topTime = cutRollAngles[i].time;
                }
            }

            if (cutRollAngles.length == 0)
            {
                RollBackRecord();
                return;
            }

            float preAngle = cutRollAngles[0].value;
            float preTime = 0;
            time = 0;
            for (int i = 1; i < cutRollAngles.length; i++)
            {
                time = cutRollAngles[i].time;
                angle = cutRollAngles[i].value;
                float deltaTime = time - preTime;
                float angularVelocity = CalcluateVelocity(angle, preAngle, deltaTime);

                if (_topTime - 0.0001f < time && time < _topTime + 0.0001f)
                {
                    t_downswingMap.AddKey(new Keyframe(angle, _topTime));
                    isDownswing = true;
                }

                if (finishTime < time)
                    break;

                if (!isDownswing)
                    t_upswingMap.AddKey(new Keyframe(angle, time));
                else
                    t_downswingMap.AddKey(new Keyframe(angle, time));

                if (isDownswing)
                {
                    if (ReverseCheck(angle > preAngle, hand) && maxSpeed < angularVelocity)
                        maxSpeed = angularVelocity;
                }

                preTime = time;
                preAngle = cutRollAngles[i].value;
            }

            _totalTime = time;
            // Impact is the downswing time at 0° roll.
            impactTime = t_downswingMap.Evaluate(0f);

            // Samples from the top to 0.05 s after impact are checked for accel x at or below −3.9
            // and for gyro z magnitude of 34.85 or more. The gyro count goes to QtManager and the
            // accel count to this component.
            for (int i = 1; i < cutRollAngles.length; i++)
            {
                time = cutRollAngles[i].time;
                if (topTime <= time && impactTime + 0.05f >= time)
                {
                    if (cutAccelList[time].x <= -3.9f)
                    {
                        Accel_x_saturation_count++;
                    }
                    if (Math.Abs(cutGyroList[time].z) >= 34.85f)
                    {
                        QtManager.instance.SaturationCount_gyro_z++;
                    }
                }
            }

            MakeGraphCurve(ref velocityCurve);
            MakeSmoothCurve(ref velocityCurve);

            // Up to here only locals have changed, so readers see the previous swing until this
            // point.
            _dataEnable = true;
            rollAngles = cutRollAngles;
            ReplayAngles = cutReplayAngles;

            displacements = cutDisplacements;
            totalDisplacements = cutTotalDisplacements;

            AngleList.Clear();
            AngleList = cutAngleList;

            AccelList.Clear();
            AccelList = cutAccelList;

            GyroList.Clear();
            GyroList = cutGyroList;

            upswingMap = t_upswingMap;
            downswingMap = t_downswingMap;

            clubVelocities = velocityCurve;

            CorrectDisplacement(ref totalDisplacements, hand);

			MakeSmoothCurve(ref upswingMap);
			MakeSmoothCurve(ref downswingMap);

			curvecompleted = true;
        }

        /// <summary>
        /// Reshapes the cumulative displacement curve around impact. It shifts the curve so the
        /// value at impact time is 0, finds the key nearest impact, then finds the largest and
        /// smallest values. For hand true, values before the peak are rescaled so the first maps to
        /// 0 and the peak keeps its value, and values from the peak to impact stay. After impact,
        /// times are stretched so the extreme sample lands on the last time, and keys from that
        /// extreme on are dropped.
        /// </summary>
        private void CorrectDisplacement(ref AnimationCurve curve, bool hand)
        {

			float resetOffset = EvaluateDownSwing(0);
            AnimationCurve corrected = null;
            corrected = new AnimationCurve();

            float offset = curve.Evaluate(resetOffset);

			int downswingSign = 0;

			for (int i = 0; i < curve.length; i++)
			{
				// Ties keep the earlier key because the comparison is strict.
				if (Mathf.Abs(curve[i].time - resetOffset) < Mathf.Abs(curve[downswingSign].time - resetOffset))
				{
					downswingSign = i;
				}
				corrected.AddKey(curve[i].time, curve[i].value - offset);
			}

			curve = null;
			curve = corrected;

			float startValue = curve.Evaluate(0);
			float min = curve[0].value;
			float max = curve[0].value;

			int minSign = 0;
			int maxSign = 0;
            for (int i = 0; i < curve.length; i++)
            {
                float angle = curve[i].value;

                // <= makes the last of equal maxima or minima win.
                if (max <= angle)
                {
                    max = angle;
                    maxSign = i;
                }

                if (angle <= min)
                {
                    min = angle;
                    minSign = i;
                }
            }

            corrected = null;
			corrected = new AnimationCurve();

			float minusTotalTime = curve[curve.length - 1].time;
            if (hand)
            {
                float gap = max - startValue;
                // The rescaling is max·(v − start)/gap. With start 2 and max 10 the gap is 8, so 2
                // becomes 0, 6 becomes 5 and 10 stays 10.
                float preToCurr = max / gap;
                float preToCurrMin = max / gap * startValue;

                float prevTime = curve[minSign].time;

                // The stretch factor is (last time − impact key time)/(min key time − impact key
                // time), so the min key maps exactly to the last time. Impact at 1.0, min at 1.2
                // and last at 1.5 give 2.5, and 1.1 becomes 1.25.
                float accel = (minusTotalTime - curve[downswingSign].time) / (prevTime - curve[downswingSign].time);
                // If nothing rises above the start, a straight ramp from 0 to max is laid every
                // 0.05 s up to the top time. The early samples keep their values but have their
                // times squeezed into the span from top time to impact.
                if (gap <= 0)
                {
                    for (float i = 0; i <= topTime; i += 0.05f)
                    {
                        float upMultiply = 0;
                        float weight = i / topTime;

                        upMultiply = max * weight;

                        corrected.AddKey(i, upMultiply);
                    }
                }

                for (int i = 0; i < minSign; i++)
                {
                    float valueepppp = 0;

                    float time = curve[i].time;

                    if (i < maxSign)
                    {
                        if (gap <= 0)
                        {
                            valueepppp = curve[i].value;
                            time = topTime + curve[i].time * (resetOffset - topTime) / resetOffset;
                        }
                        else
                        {
                            valueepppp = curve[i].value * preToCurr - preToCurrMin;
                        }
                    }
                    else if (i <= downswingSign)
                    {
                        valueepppp = curve[i].value;
                    }
                    else
                    {
                        valueepppp = curve[i].value;
                        time = curve[downswingSign].time + (curve[i].time - curve[downswingSign].time) * accel;
                    }

                    corrected.AddKey(time, valueepppp);
                }
            }
            else
            {
                // The other hand mirrors this around the minimum. If nothing falls below the start
                // it returns here, leaving the curve shifted but neither rescaled nor smoothed.
                float gap = min - startValue;
				if (0 <= gap)
					return;
                float preToCurr = min / gap;
                float preToCurrMin = min / gap * startValue;

                float prevTime = curve[maxSign].time;

                float accel = (minusTotalTime - curve[downswingSign].time) / (prevTime - curve[downswingSign].time);

                for (int i = 0; i < maxSign; i++)
                {

                    float valueepppp = 0;

                    float time = curve[i].time;

                    if (i < minSign)
                    {
						valueepppp = curve[i].value * preToCurr - preToCurrMin;
					}
                    else if (i <= downswingSign)
                    {
                        valueepppp = curve[i].value;
                    }
                    else
                    {

                        valueepppp = curve[i].value;
                        time = curve[downswingSign].time + (curve[i].time - curve[downswingSign].time) * accel;
                    }

                    corrected.AddKey(time, valueepppp);
                }
            }

            curve = null;
            curve = corrected;

            corrected = null;

            MakeSmoothCurve(ref curve);
		}

		/// <summary>
		/// Clears lineRendering and builds the two swing-path lines in a coroutine; lineRendering
		/// turns true when they are done.
		/// </summary>
		public void SetLineRenderer(float additionalHeight)
        {
            lineRendering = false;
            StartCoroutine(LineRender(additionalHeight));
        }

        /// <summary>
        /// Poses the mapper at the top time to read the animator's playback time, waits a frame,
        /// then drives the mapper through the swing in 5 ms steps of swing time. At each step it
        /// records the club collider's position raised by additionalHeight. Samples from 0 to the
        /// top go to the line named DownSwingLine, the rest to UpSwingLine, and the mapper is put
        /// back to time 0. Errors during sampling are swallowed.
        /// </summary>
        IEnumerator LineRender(float additionalHeight)
        {
            GameObject Avatar = GameObject.FindGameObjectWithTag("Avatar");
			if(Avatar == null)
                Avatar = GameObject.FindGameObjectWithTag("LeftAvatar");

            GameObject Head = GameObject.FindGameObjectWithTag("ClubCollider");

            LineRenderer downSwingLine = null;
			if (GameObject.Find("DownSwingLine") != null)
			{
				downSwingLine = GameObject.Find("DownSwingLine").GetComponent<LineRenderer>();
			}
			LineRenderer upSwingLine = null;
			if (GameObject.Find("UpSwingLine") != null)
			{
				upSwingLine = GameObject.Find("UpSwingLine").GetComponent<LineRenderer>();
			}

			GetAnimatorTime player1 = Avatar.GetComponent<GetAnimatorTime>();

			if (downSwingLine != null && upSwingLine != null)
			{
				swingMapper.time = _topTime;
				swingMapper.StaticUpdate();

				player1.Update();

				animatorTopTime = player1.playbackTime;
			}


			yield return null;
            try
            {
                if (downSwingLine != null && upSwingLine != null)
                {
                    downSwingLine.positionCount = 0;
                    upSwingLine.positionCount = 0;
                    int count = 0;
                    // The counting loops repeat the sampling loops' float steps exactly, so the
                    // array sizes match. A top time of 0.8 s gives about 160 points, give or take
                    // one from float rounding.
                    for (float i = 0; i < _topTime; i += 0.005f)
                    {
                        count++;
                    }

					Vector3[] downVertexes = new Vector3[count];
                    int count1 = 0;
                    for (float i = _topTime; i < _totalTime; i += 0.005f)
                    {
                        count1++;
                    }

                    Vector3[] upVertexes = new Vector3[count1];

                    int count2 = 0;
                    for (float i = 0; i < _topTime; i += 0.005f)
                    {
                        swingMapper.time = i;
                        swingMapper.StaticUpdate();
                        downVertexes[count2] = Head.transform.position;

                        downVertexes[count2].y += additionalHeight;
                        count2++;
                    }
					downSwingLine.positionCount = count;
                    downSwingLine.SetPositions(downVertexes);

                    count2 = 0;
                    for (float i = _topTime; i < _totalTime; i += 0.005f)
                    {
                        swingMapper.time = i;
                        swingMapper.StaticUpdate();
                        upVertexes[count2] = Head.transform.position;

                        upVertexes[count2].y += additionalHeight;
                        count2++;
                    }
					upSwingLine.positionCount = count1;
                    upSwingLine.SetPositions(upVertexes);
                    swingMapper.time = 0;
                    swingMapper.StaticUpdate();

                    lineRendering = true;
                    downVertexes = null;
                    upVertexes = null;
                }
            }
            catch (Exception)
            {
            }
        }


        

        public int currClub = 3;
		public string gameClub = "1";

		public int sex = 1;
		public float height = 165f, weight = 50f;

		/// <summary>
		/// Arc speed of the club over a swept roll angle: degrees to radians, times club length,
		/// over time. Sweeping 90° in 0.1 s with length 1 gives π/2/0.1 ≈ 15.7, or 17.3 with the
		/// 1.1 factor for non-putters. A time of 0 gives an infinite or NaN result. Without an IMU
		/// the Hybrid3 length is used.
		/// </summary>
		public float CalcluateVelocity(float start, float end, float time)
        {
            if (IMU != null)
            {
                if (IMU.Putter)
                {
                    return Mathf.PI * Mathf.Abs(start - end) * PlayerClub.defaultClub.length / (time * 180);
                }
                else
                {
                    return Mathf.PI * Mathf.Abs(start - end) * PlayerClub.defaultClub.length * 1.1f / (time * 180);
                }
            }
            else
            {
                return Mathf.PI * Mathf.Abs(start - end) * Club.Hybrid3.length / (time * 180);
			}
        }

        private float ConvertBallForce(float currVel, float preVel, float time)
        {
            return Math.Abs(preVel - currVel) / time * IMU.clubWeight / IMU.ballWeight;
        }

        private float ConvertAcceleration(float currVel, float preVel, float time)
        {
            return Math.Abs(preVel - currVel) / time;
        }

        /// <summary>
        /// Speed that carries the same kinetic energy into a body of targetWeight: v = 10,
        /// attackWeight 2 and targetWeight 1 give √200 ≈ 14.1.
        /// </summary>
        float VelocityFromKineticEnergy(float vel, float targetWeight, float attackWeight)
        {
            return Mathf.Sqrt(vel * vel * attackWeight / targetWeight);
        }

        /// <summary>
        /// Replaces a speed curve with a smooth shape through its peaks. It records the highest
        /// speed before and after the top time in fields the caller zeroes beforehand, then samples
        /// eight joined parabola pieces every 0.01 s up to the total time. The shape is 0 at the
        /// start, the top and the end, and reaches maxUpVelocity and maxDownVelocity at their
        /// times. Curves with one key or none are left alone.
        /// </summary>
        void MakeGraphCurve(ref AnimationCurve curve)
        {
            if (curve.length <= 1)
                return;
            AnimationCurve temp = new AnimationCurve();

            float time, result, mid1, mid2, mid3, mid4;
            float qt1, qt2, qt3, qt4, qt5, qt6, qt7, qt8;

            for (int i = 3; i < curve.length; i++)
            {
                temp.AddKey(B_Spline(curve[i - 3], curve[i - 2], curve[i - 1], curve[i], 0.1f));
            }


            for (int i = 0; i < curve.length; i++)
            {
                time = curve[i].time;
                float speed = curve[i].value;

                if (time < _topTime)
                {
                    if (maxUpVelocity < speed)
                    {
                        maxUpVelocity = speed;
                        maxUpTime = time;

                    }
                }
                else
                {
                    if (maxDownVelocity < speed)
                    {
                        maxDownVelocity = speed;
                        maxDownTime = time;

                    }
                }

            }
            curve = null;
            curve = temp;
            temp = new AnimationCurve();

            // mid1 to mid4 split each rise and fall in half in time: an up peak at 0.4 s and a top
            // at 1.0 s give mid1 0.2 and mid2 0.7.
            mid1 = maxUpTime / 2f;
            mid2 = maxUpTime + (_topTime - maxUpTime) / 2f;
            mid3 = _topTime + (maxDownTime - _topTime) / 2f;
            mid4 = maxDownTime + (_totalTime - maxDownTime) / 2f;

            // Each coefficient is set so that neighbouring parabolas meet at the midpoint with
            // half the peak. For example, with a peak of 10 at 0.4 s, mid1 is 0.2, and qt1·0.2² =
            // 10/(2·0.04)·0.04 = 5. A peak time of zero, or a peak at the top or end, divides by
            // zero.
            qt1 = maxUpVelocity / (2 * mid1 * mid1);
            qt2 = -maxUpVelocity / (2 * (mid1 - maxUpTime) * (mid1 - maxUpTime));
            qt3 = -maxUpVelocity / (2 * (mid2 - maxUpTime) * (mid2 - maxUpTime));
            qt4 = maxUpVelocity / (2 * (mid2 - _topTime) * (mid2 - _topTime));
            qt5 = maxDownVelocity / (2 * (mid3 - _topTime) * (mid3 - _topTime));
            qt6 = -maxDownVelocity / (2 * (mid3 - maxDownTime) * (mid3 - maxDownTime));
            qt7 = -maxDownVelocity / (2 * (mid4 - maxDownTime) * (mid4 - maxDownTime));
            qt8 = maxDownVelocity / 2f / ((mid4 - _totalTime) * (mid4 - _totalTime));

            // Each sample picks its piece by which interval contains it, in the order 0, mid1, up
            // peak, mid2, top, mid3, down peak, mid4, end.
            for (float i = 0; i <= _totalTime; i += 0.01f)
            {
                if (i <= mid1)
                    result = qt1 * i * i;
                else if (mid1 < i && i <= maxUpTime)
                    result = qt2 * (i - maxUpTime) * (i - maxUpTime) + maxUpVelocity;
                else if (maxUpTime < i && i <= mid2)
                    result = qt3 * (i - maxUpTime) * (i - maxUpTime) + maxUpVelocity;
                else if (mid2 < i && i <= _topTime)
                    result = qt4 * (i - _topTime) * (i - _topTime);
                else if (_topTime < i && i <= mid3)
                    result = qt5 * (i - _topTime) * (i - _topTime);
                else if (mid3 < i && i <= maxDownTime)
                    result = qt6 * (i - maxDownTime) * (i - maxDownTime) + maxDownVelocity;
                else if (maxDownTime < i && i <= mid4)
                    result = qt7 * (i - maxDownTime) * (i - maxDownTime) + maxDownVelocity;
                else if (mid4 <= i)
                    result = qt8 * (i - _totalTime) * (i - _totalTime);
                else
                    result = 0;

                temp.AddKey(new Keyframe(i, result));
            }


            curve = null;
            curve = temp;
            temp = null;
        }

		/// <summary>
		/// Roll angle at the top, read from the current roll curve.
		/// </summary>
		public float TopRollAngle
			{ get { return rollAngles.Evaluate(topTime); } }

		/// <summary>
		/// Rebuilds the keys with set tangents: flat on the outer side of each end,
		/// central-difference slopes at points on a steady rise or fall, and flat slopes at turning
		/// points. Values 0, 2, 6 at times 0, 1, 2 give the middle key a slope of 3. Mathf.Sign
		/// counts 0 as positive, so a flat neighbour next to a rise still counts as the same
		/// direction. A single key is flat.
		/// </summary>
		private void MakeSmoothCurve(ref AnimationCurve curve)
        {

            float inTangent, outTangent, time, value;
            AnimationCurve temp = new AnimationCurve();
            for (int i = 0; i < curve.length; i++)
            {
                if (i == 0 && 1 < curve.length)
                {
                    time = curve[i + 1].time - curve[i].time;
                    float t = (curve[i + 1].value - curve[i].value) / time;
                    inTangent = 0;
                    outTangent = t;
                }
                else if (i == curve.length - 1 && 1 < curve.length)
                {
                    time = curve[i].time - curve[i - 1].time;
                    inTangent = (curve[i].value - curve[i - 1].value) / time;
                    outTangent = 0;

                }
                else if (2 < curve.length)
                {
                    if (Mathf.Sign(curve[i + 1].value - curve[i].value) == Mathf.Sign(curve[i].value - curve[i - 1].value))
                    {
                        time = curve[i + 1].time - curve[i - 1].time;
                        inTangent = outTangent = (curve[i + 1].value - curve[i - 1].value) / time;
                    }
                    else
                    {
                        outTangent = 0;
                        inTangent = 0;
                    }
                }
                else
                {
                    outTangent = 0;
                    inTangent = 0;
                }

                time = curve[i].time;
                value = curve[i].value;
                temp.AddKey(new Keyframe(time, value, inTangent, outTangent));
            }
            curve = null;
            curve = temp;
        }

        /// <summary>
        /// Point on a uniform cubic B-spline over four keys at parameter interpole, applied to time
        /// and value alike. At 0 the weights are 1, 4, 1, 0 over 6, so the result sits near p2.
        /// </summary>
        private Keyframe B_Spline(Keyframe p1, Keyframe p2, Keyframe p3, Keyframe p4, float interpole)
        {
            Keyframe result = new Keyframe(0, 0);

            float t1 = interpole * interpole;
            float t2 = t1 * interpole;

            float cardinal0 = -1 * t2 + 3 * t1 - 3 * interpole + 1;
            float cardinal1 = 3 * t2 - 6 * t1 + 4;
            float cardinal2 = -3 * t2 + 3 * t1 + 3 * interpole + 1;
            float cardinal3 = t2;

            result.time = (cardinal0 * p1.time + cardinal1 * p2.time + cardinal2 * p3.time + cardinal3 * p4.time) / 6.0f;
            result.value = (cardinal0 * p1.value + cardinal1 * p2.value + cardinal2 * p3.value + cardinal3 * p4.value) / 6.0f;

            return result;
        }

		public bool dataEnabled { get { return _dataEnable; } set { _dataEnable = value; } }
		public bool isRecording { get { return _recording; } }
		public float totalTime { get { return _totalTime; } set { _totalTime = value; } }
		/// <summary>
		/// upSwingTime runs from the start to the top; downSwingTime runs from the top to the end.
		/// </summary>
		public float upSwingTime { get { return _topTime; } }
        public float downSwingTime { get { return _totalTime - _topTime; } }
        public float topTime { get { return _topTime; } set { _topTime = value; } }
        public bool OnRecording { get { return _recording; } set { _recording = value; } }
        /// <summary>
        /// Both branches return the raw impact speed from CalcluateVelocity(float).
        /// </summary>
        public float AttackSpeed
        {
            get
            {
                if (IMU.Putter)
                {
                    return ImpactVelocity_Rawdata;
                }

                return ImpactVelocity_Rawdata;
            }

        }

        /// <summary>
        /// Speed curve value at impact time, divided by 100.
        /// </summary>
        public float AttackSpeed_origin
        {
            get
            {
                float impactTime = downswingMap.Evaluate(0);
                return clubVelocities.Evaluate(impactTime) / 100f;
            }
        }
        public float ImpactTime { get { return EvaluateDownSwing(0f); } }

		/// <summary>
		/// Reloads whatever sample swingString holds.
		/// </summary>
		public void LoadJson() { LoadJson(swingString.text); }
		/// <summary>
		/// Loads a saved swing. Scalar results are parsed into swingInfo, the per-sample records
		/// are replayed into curves and lists, and then the derived curves and analysis are
		/// rebuilt. Numbers are stored as strings and parsed with the current culture. A missing
		/// required field throws. A missing AddressClubX/Y/Z gets a default here, which
		/// LoadedAddressClubX/Z below take too. The gyro z saturation count lives
		/// only for this analysis and is zeroed at the end.
		/// </summary>
		public void LoadJson(string Json)
		{
			// Clearing first means the curves below start empty, so keys from an earlier swing
			// cannot mix in.
			ClearCurve();

            QtManager.instance.Gyro_X_Saturation_Count = 0;

            SwingDataClass swingData = new SwingDataClass();

            swingData = JsonUtility.FromJson<SwingDataClass>(Json);

            if (swingData.AddressClubX == null)
				ClubXAngle = -322;
			else
				ClubXAngle = float.Parse(swingData.AddressClubX);

			if (swingData.AddressClubY == null)
				ClubYAngle = 90;
			else
				ClubYAngle = float.Parse(swingData.AddressClubY);

			if (swingData.AddressClubZ == null)
				ClubZAngle = 0;
			else
				ClubZAngle = float.Parse(swingData.AddressClubZ);

			_topTime = float.Parse(swingData.TopTime);
			_totalTime = float.Parse(swingData.TotalTime);
			impactTime = float.Parse(swingData.ImpactTime);


			swingInfo.LoadedTempo = float.Parse(swingData.Tempo);
			swingInfo.LoadedSpeed = float.Parse(swingData.Speed);
			swingInfo.LoadedAttackAngle = float.Parse(swingData.AttackAngle);
			swingInfo.LoadedSpinLoft = float.Parse(swingData.SpinLoft);
			swingInfo.LoadedSmashFactor = float.Parse(swingData.SmashFactor);
			swingInfo.LoadedFaceAngle = float.Parse(swingData.FaceAngle);
			swingInfo.LoadedPathAngle = float.Parse(swingData.PathAngle);
			swingInfo.LoadedBallFlight = swingData.Ball;
			swingInfo.LoadedAddressClubX = ClubXAngle;
			swingInfo.LoadedAddressClubZ = ClubZAngle;
			swingInfo.LoadedImpactClubX = float.Parse(swingData.ImpactClubX);
			swingInfo.LoadedImpactClubZ = float.Parse(swingData.ImpactClubZ);
			// Carry distance is read only when total distance is present; otherwise both are 0.
			if (swingData.TotalDistance == null)
			{
				swingInfo.LoadedTotalDistance = 0;
				swingInfo.LoadedCarryDistance = 0;
			}
			else
			{
				swingInfo.LoadedTotalDistance = float.Parse(swingData.TotalDistance);
				swingInfo.LoadedCarryDistance = float.Parse(swingData.CarryDistance);
			}

			SaveTime = (swingData.saveTime);

			AngleList.Clear();
            AccelList.Clear();
            GyroList.Clear();

            recordClub = swingData.Club;

            float angular = 0;
			float applyTopAngle = 0;
			Queue<float> queueUp = new Queue<float>();
			Queue<float> queueDown = new Queue<float>();
			float upTime = 0;
			float downTime = 0;

			KeyFrameDataStruct[] dataStructure = swingData.KFDS;

			// ArraySize sets the loop count, so KFDS must hold at least that many entries.
			// Dictionary.Add throws if two samples share a time.
			for (int i = 0; i < swingData.ArraySize; i++)
			{
				KeyFrameDataStruct daata = dataStructure[i];


				float dataTime = float.Parse(daata.Time);
				applyTopAngle = float.Parse(daata.Angle);
				rollAngles.AddKey(dataTime, applyTopAngle);
				ReplayAngles.AddKey(dataTime, applyTopAngle);
				clubAngles.AddKey(dataTime, daata.Gyro.x);
				displacements.AddKey(dataTime, daata.displacement);

				angular += daata.displacement;

				// totalDisplacements is the running sum of displacement up to each sample.
				totalDisplacements.AddKey(dataTime, angular);
				AngleList.Add(dataTime, daata.Quater);
                AccelList.Add(dataTime, daata.Accel);
                GyroList.Add(dataTime, daata.Gyro);

                // The sample just added sits at this exact time, so EvaluateQuaternion returns its
                // own orientation.
                clubangleSwingMap.AddKey(dataTime, swingAnalyser.CalculateClubAngle(EvaluateQuaternion(dataTime), clubHand));

                // Gyro z saturation is counted between the top and 0.05 s past impact, using the
                // times parsed above; TestAnalyzeCurve reads the count.
                if (dataTime >= topTime && dataTime <= impactTime + 0.05)
                {
                    if (Math.Abs(daata.Gyro.z) >= 34.85f)
                    {

                        QtManager.instance.SaturationCount_gyro_z++;
                    }
                }
			}


			int countQueueUp = queueUp.Count;
			float preUpAngle = rollAngles.Evaluate(_topTime);
			float upMultiply = ((rollAngles.Evaluate(upTime + 0.004f) - preUpAngle) / countQueueUp);
			for (int i = 0; i < countQueueUp; i++)
			{
				preUpAngle += upMultiply;
				rollAngles.AddKey(queueUp.Dequeue(), preUpAngle);
			}

			int countQueueDown = queueDown.Count;
			float preDownAngle = rollAngles.Evaluate(downTime);
			float downMultiply = ((rollAngles.Evaluate(_totalTime) - preDownAngle) / countQueueDown);
			for (int i = 0; i < countQueueDown; i++)
			{
				preDownAngle += downMultiply;
				rollAngles.AddKey(queueDown.Dequeue(), preDownAngle);

			}

			// Builds the velocity and swing maps, then analyses them; the saturation count is
			// cleared only after the analysis has used it.
			LoadedCompleteCurve(clubHand);


            TestAnalyzeCurve();

			QtManager.instance.SaturationCount_gyro_z = 0;

			dataStructure = null;
			swingData = null;
		}
		/// <summary>
		/// Prefixes gamePar on each call, so a second call yields "offline_offline_…". The result
		/// is saved through the FbManager object.
		/// </summary>
		public void SaveHoleResult()
		{
			gamePar = "offline_" + gamePar;
			GameObject Fbject = GameObject.Find("FbManager");
			Fbject.GetComponent<FbManager>().NewHoleResultSave(gameNo.ToString(), stageNo, holeNo, gamePar);
		}

		private object JSonToUnity(string SwingDataToJSon)
		{
			SwingDataClass swingData = new SwingDataClass();

			swingData = JsonUtility.FromJson<SwingDataClass>(SwingDataToJSon);

			return swingData;
		}


        /// <summary>
        /// Computes path angle, face angle, head speed, ball speed and angle gap for the current
        /// curves and writes them to swingInfo. The outputs are zeroed first, so with data disabled
        /// they stay zero. It uses swingRecord, QtManager.instance, PlayMakerGlobals and
        /// DistanceCurve without checking them.
        /// </summary>
        public void TestAnalyzeCurve()
        {
            _analyzed = false;
            _impactT = 0;
            _pathAngle = 0;
            _faceAngle = 0;
            _velocity = 0;
            _hitDir = Vector3.zero;

            if (!dataEnabled) return;

            testAddressPath();

            // The impact window is the downswing span between startAngle and endAngle. With −4°
            // and 4° it starts when roll reaches −4° and lasts until 4°. The other hand uses
            // negated angles.
            if (clubHand)
            {
                _impactT = EvaluateDownSwing(startAngle);
                _totalT = EvaluateDownSwing(endAngle) - _impactT;
            }
            else
            {
                _impactT = EvaluateDownSwing(-startAngle);
                _totalT = EvaluateDownSwing(-endAngle) - _impactT;
            }

            float attackTime = EvaluateDownSwing(AttackRollAngle);

            _velocity = clubVelocities.Evaluate(attackTime);
            startQuar = EvaluateQuaternion(_impactT);
            endQuar = EvaluateQuaternion(_impactT + _totalT);
            start = Vector3.down;
            // An identity result means EvaluateQuaternion had no samples, so the direction is
            // rebuilt from the club and roll curves instead.
            if (startQuar.x == 0 && startQuar.y == 0 && startQuar.z == 0 && startQuar.w == 1)
            {
                start = Quaternion.Euler(0, -clubAngles.Evaluate(_impactT), -rollAngles.Evaluate(_impactT)) * Vector3.down;
            }
            else
            {
                start = startQuar * Vector3.down;
            }

            end = Vector3.down;
            if (endQuar.x == 0 && endQuar.y == 0 && endQuar.z == 0 && endQuar.w == 1)
            {
                end = Quaternion.Euler(0, -clubAngles.Evaluate(_impactT + _totalT), -rollAngles.Evaluate(_impactT + _totalT)) * Vector3.down;
            }
            else
            {
                end = endQuar * Vector3.down;
            }



            _pathAngle = CalculatePathAngle(end, start, true);

            // Path angles are mirrored for the other hand.
            if (clubHand == false)
            {
                _pathAngle *= -1;
            }

            // If neither the calibration branch nor the speed branch below runs, swingInfo keeps
            // this value, which is taken before the saturation scaling.
            swingInfo.PathAngle = _pathAngle;

			quat = EvaluateQuaternion(attackTime);


			if (quat.x == 0 && quat.y == 0 && quat.z == 0 && quat.w == 1)
			{
				_attackFaceAngle = swingAnalyser.CalculateClubAngle(Quaternion.Euler(0, -clubAngles.Evaluate(attackTime), -rollAngles.Evaluate(attackTime)), clubHand);
			}
			else
			{


				// Positive and negative club angles are divided by 4 and 3, swapped for the other
				// hand: 12° gives 3° with clubHand set and 4° without.
				temp_face = swingAnalyser.CalculateClubAngle(EvaluateQuaternion(attackTime), clubHand);
				if (temp_face > 0)
				{
					if (clubHand)
					{
						_attackFaceAngle = temp_face / 4f;
					}
					else
					{
						_attackFaceAngle = temp_face / 3f;
					}
				}
				else
				{
					if (clubHand)
					{
						_attackFaceAngle = temp_face / 3f;
					}
					else
					{
						_attackFaceAngle = temp_face / 4f;
					}
				}
			}

			currTime = _impactT;
			_faceAngle = _attackFaceAngle;

			if (QtManager.instance != null)
			{
				// 1 − 0.1 per saturated gyro sample, floored at 0.1, so three samples give 0.7.
				SaturationCorrection = 1f - QtManager.instance.SaturationCount_gyro_z * 0.1f;
				if(SaturationCorrection < 0.1f)
				{
					SaturationCorrection = 0.1f;
				}

				_pathAngle *= SaturationCorrection;
				_faceAngle *= SaturationCorrection;
			}

			

			// Without samples, the face angle is replaced by the angle at the start of the impact
			// window; otherwise this angle is only stored.
			if (startQuar.x == 0 && startQuar.y == 0 && startQuar.z == 0 && startQuar.w == 1)
			{
				_firstFaceAngle = swingAnalyser.CalculateClubAngle(Quaternion.Euler(0, -clubAngles.Evaluate(_impactT), -rollAngles.Evaluate(_impactT)), clubHand);

				_faceAngle = _firstFaceAngle;

			}
			else
			{
				_firstFaceAngle = swingAnalyser.CalculateClubAngle(startQuar, clubHand);
			}

			// PlayMaker "shaft" values 1, 2 and 3 give 2°, 4° and 6°; any other value gives 0.
			shaftCorrection = 0;

			if(PlayMakerGlobals.Instance.Variables.FindFsmInt("shaft").Value == 1)
			{
				shaftCorrection = 2f;
			}
			else if (PlayMakerGlobals.Instance.Variables.FindFsmInt("shaft").Value == 2)
			{
				shaftCorrection = 4f;
			}
			else if (PlayMakerGlobals.Instance.Variables.FindFsmInt("shaft").Value == 3)
			{
				shaftCorrection = 6f;
			}


			_setUpFaceAngle = swingAnalyser.CalculateClubAngle(EvaluateQuaternion(0), clubHand);
            _ARollAngle = EvaluateQuaternion(0).x;
            _AClubAngle = EvaluateQuaternion(0).z;

            _IRollAngle = rollAngles.Evaluate(attackTime);
            _IClubAngle = EvaluateQuaternion(_impactT).z;

            swingInfo.AddressAngle = swingRecord.saveAddressClubX;
            swingInfo.ImpactAngle = swingAnalyser.AttackAngleX;

            swingInfo.SmashFactor = swingAnalyser.SmashFactorCurve;

            // Here each saturated sample takes 5% off, down to half, so 3 samples give 0.85.
            float saturationFactor = 1f - QtManager.instance.SaturationCount_gyro_z * 0.05f;
            if (saturationFactor < 0.5f)
            {
                saturationFactor = 0.5f;
            }
            float angleGap = (swingRecord.saveAddressClubX - swingAnalyser.AttackAngleX) * saturationFactor;
			swingInfo.AngleGap = angleGap;

            // Head speed must be computed before MaxSpeedCompare, which compares against it; both
            // use a 0.0033 s step.
            CalcluateVelocity(0.0033f);
            MaxSpeedCompare(0.0033f);

			// A negative coefficient raises the reported path angle by its size.
			if(Calibration_Coe < 0f)
            {
				swingInfo.PathAngle = _pathAngle - Calibration_Coe;
			}

			// Above 75 the path drops 0.3° per unit of head speed, capped at 5°: 85 gives 3°, and
			// 91.7 or more gives 5°. This also overwrites the calibrated value written just above.
			if (HeadVelocity > 75f)
			{
				float pathCorrection = (HeadVelocity - 75f) * 0.3f;
				if (pathCorrection > 5f)
				{
					pathCorrection = 5f;
				}
				if (clubHand == false)
				{
					pathCorrection *= -1f;
				}
				_pathAngle -= pathCorrection;
				swingInfo.PathAngle = _pathAngle;
			}

			// Face angle is reported only when the PlayMaker clubMode is below 4. The shaft term
			// is scaled by head speed: below 50 by v/100 (40 gives 0.4), from 50 to 95 linearly
			// from 0.5 to 1 (72.5 gives 0.75), and in full from 95 up.
			if(PlayMakerGlobals.Instance.Variables.FindFsmInt("clubMode").Value < 4)
			{
				if (HeadVelocity < 50)
				{
					shaftCorrection = shaftCorrection * (HeadVelocity / 100);
				}
				else if (HeadVelocity < 95)
				{
					shaftCorrection = shaftCorrection * (((HeadVelocity - 50) / 45 * 0.5f) + 0.5f);
				}
				if (clubHand)
				{
					swingInfo.FaceAngle = _faceAngle + shaftCorrection;
				}
				else
				{
					swingInfo.FaceAngle = _faceAngle - shaftCorrection;
				}
			}

            _analyzed = true;
		}



		/// <summary>
		/// Measures the path at address. It finds when the upswing reaches debugCheckAngle (negated
		/// for the other hand) and compares the club direction at that time with the start pose
		/// saved by CompleteCurve.
		/// </summary>
		public void testAddressPath()
		{
            float addressTime = 0;
            if (clubHand)
                addressTime = EvaluateUpSwing(debugCheckAngle);
            else
                addressTime = EvaluateUpSwing(-debugCheckAngle);

            
            Vector3 preVector = startquar * Vector3.down;
            Vector3 currVector = EvaluateQuaternion(addressTime) * Vector3.down;

            addressPathAngle = CalculatePathAngle(currVector, preVector, true);
        }

        /// <summary>
        /// Signed path angle in the x-z plane. The two directions become points spaced apart in x
        /// by their chord length, each with the z of a normalised vector, and the result is the
        /// angle of the segment between them from the x axis, signed by its z change. For clubhand
        /// true, pre z 0.1, curr z 0.3 and chord 0.2 give a segment (−0.2, 0, 0.2), which is 45°
        /// from left with positive z, so +45.
        /// </summary>
        public float CalculatePathAngle(Vector3 currVector, Vector3 preVector, bool clubhand)
		{
            float z_delta = preVector.normalized.z;
            float z_curr = currVector.normalized.z;

            Vector3 delta = currVector - preVector;
            float delta_mag = delta.magnitude;

            Vector3 curr = Vector3.zero;
            Vector3 predi = Vector3.zero;

            if (clubhand)
            {
                curr.x = 0.5f * delta_mag;
                curr.z = z_delta;

                predi.x = -0.5f * delta_mag;
                predi.z = z_curr;

                delta = predi - curr;

                if (delta.z > 0)
                    return Vector3.Angle(Vector3.left, delta);
                else
                    return -Vector3.Angle(Vector3.left, delta);
            }
            else
            {
                curr.x = -0.5f * delta_mag;
                curr.z = z_curr;

                predi.x = 0.5f * delta_mag;
                predi.z = z_delta;

                delta = predi - curr;

                if (delta.z > 0)
                    return Vector3.Angle(Vector3.right, delta);
                else
                    return -Vector3.Angle(Vector3.right, delta);
            }
        }

		public bool analyzed { get { return _analyzed; } }
		public float impactT { get { return _impactT; } }
		public float totalT { get { return _totalT; } }
		public float debugCheckAngle = -10;
		public float AttackTime
		{ get { return EvaluateDownSwing(0); } }

		/// <summary>
		/// The reported path angle has the opposite sign of the internal one.
		/// </summary>
		public float pathAngle { get { return -_pathAngle; } }
		public float attackFaceAngle { get { return _attackFaceAngle; } }


		/// <summary>
		/// Impact head speed from impact-time gyro z and accel x, each offset by QtManager's
		/// saturation counts. With gyro saturation, the gyro and accel terms are summed and the
		/// accel term is raised 1.15% per saturated sample; otherwise only the gyro term is used.
		/// The result is scaled into HeadVelocity, capped at 130, and turned into ball speed. If
		/// anything throws, only ImpactVelocity_Rawdata is reset to 0 and earlier outputs stay.
		/// </summary>
		public void CalcluateVelocity(float time)
		{
            try
            {
				Vector3 impactGyro = EvaluateGyro(EvaluateDownSwing(0));
                float aa = Mathf.Abs((EvaluateAccel(EvaluateDownSwing(0))).x + QtManager.instance.SaturationCount_accel_x * 0.1f);
                float bb = Mathf.Abs(impactGyro.z + QtManager.instance.SaturationCount_gyro_z * PlayerClub.defaultClub.GyroSaturationParameter * 0.5f);

				float vel = ((QtManager.instance.Accel_X_Saturation * PlayerClub.defaultClub.length) / 117 + (aa * PlayerClub.defaultClub.length * QtManager.instance.Accel_Correction) / time);
				float vel2 = (bb * PlayerClub.defaultClub.length) / time;

                if (QtManager.instance.SaturationCount_gyro_z > 0)
                {
                    ImpactVelocity_Rawdata = (float)((vel2 + (vel * (1 + 0.0115 * QtManager.instance.SaturationCount_gyro_z))) / 14000);
                }
                else
                {
                    ImpactVelocity_Rawdata = (vel2) / 14000;
                }

                // With speedCorrection 1 and heightCorrection 2 the height factor is 170/170 = 1,
                // leaving the raw speed times ballspeedParameter.
                HeadVelocity = ImpactVelocity_Rawdata * swingAnalyser.ballspeedParameter * speedCorrection * (160 + heightCorrection * 5) / 170;
				if (this.PlayerClub.defaultClub.clubType == ClubType.Driver)
				{
					HeadVelocity *= PlayerInfo.instance.CurentDifficulty.Speed_Parameter;
				}

				if (HeadVelocity >= 130f)
				{
					HeadVelocity = 130f;
				}


				swingInfo.HeadSpeed = HeadVelocity;


				// When sex is not 0, the speed fed to the distance curve is cut by 5%.
				if (swingRecord.sex == 0)
				{
					swingInfo.BallSpeed = DistanceCurve.CoeCurve(this.PlayerClub.defaultClub.clubType, HeadVelocity * swingAnalyser.distanceParameter);
				}
                else
                {
					swingInfo.BallSpeed = DistanceCurve.CoeCurve(this.PlayerClub.defaultClub.clubType, HeadVelocity * swingAnalyser.distanceParameter * 0.95f);
				}
			}
            catch(Exception)
            {
                ImpactVelocity_Rawdata = 0;
            }
		}
		/// <summary>
		/// Ball speed from the loaded speed instead of a measured one, with a height factor of (150
		/// + 10·heightCorrection)/170, which is 1 for the default 2.
		/// </summary>
		public void tempDistanceCurveUsing()
		{
			swingInfo.BallSpeed = DistanceCurve.CoeCurve(this.PlayerClub.defaultClub.clubType, swingInfo.LoadedSpeed * swingAnalyser.distanceParameter * (150 + heightCorrection * 10) / 170);
		}

		public void testClubSpeed()
		{

		}
		/// <summary>
		/// Samples the downswing from −30° to +30° in 5° steps and keeps the point with the largest
		/// gyro z plus accel x, forming a second speed estimate from it. speedAIswitch compares the
		/// two. It is 0 when that estimate is at most 87% of head speed. Otherwise, the magnitude 1
		/// or 2 says whether it is within 93% or above, and the sign says whether the peak came
		/// after (+) or before (−) 0°.
		/// </summary>
		public void MaxSpeedCompare(float time)
		{
			float tempMaxVelocity = 0;
			float tempRollangle = 0;
			float tempAppleRollangle = 0;
			float CheckMaxRollAngle = 0;

			// Takes thirteen samples, at −30°, −25° … 30° of roll on the downswing.
			for (int i = -30; i <= 30; i += 5)
			{
				Vector3 impactGyro = EvaluateGyro(EvaluateDownSwing(i));
				Vector3 impactAccel = EvaluateAccel(EvaluateDownSwing(i));

				float testVelocity = impactGyro.z + impactAccel.x;

				// Strict > keeps the earliest of equal peaks. If no sum is positive, nothing is
				// chosen and the angle stays 0, which falls into the negative branches below.
				if (tempMaxVelocity < testVelocity)
				{
					tempMaxVelocity = testVelocity;
					tempRollangle = impactGyro.z;
					tempAppleRollangle = impactAccel.x;
					CheckMaxRollAngle = i;
				}
			}

			float dadf = Mathf.Abs(tempAppleRollangle + QtManager.instance.SaturationCount_accel_x * 0.1f);
			float bb = Mathf.Abs(tempRollangle + QtManager.instance.SaturationCount_gyro_z * 2);
			float cc = dadf * PlayerClub.defaultClub.length * QtManager.instance.Accel_Correction / time;
			float dd = bb * PlayerClub.defaultClub.length * 0.007f / time;
			MaxVelocity = (dd + cc) / 100;

			// At 100 and above, the accel term is scaled by 1 + (v − 100)/100, so 120 gives 1.2
			// times the correction.
			if (HeadVelocity >= 100)
			{
				float headDuplicateOver = 1 + ((HeadVelocity - 100) / 100);
				float VelocitytCorrecttionCoefficient = QtManager.instance.Accel_Correction * headDuplicateOver;

                cc = dadf * PlayerClub.defaultClub.length * VelocitytCorrecttionCoefficient / time;
				MaxVelocity = (dd + cc) / 100;
			}

            // A head speed of 100 gives thresholds 87 and 93, so an estimate of 90 with its peak
            // at 10° gives 1.
            if (HeadVelocity * 0.87f >= MaxVelocity)
            {
                speedAIswitch = 0;
            }
            else if (HeadVelocity * 0.93f >= MaxVelocity)
            {
                if(0 < CheckMaxRollAngle)
                {
                    speedAIswitch = 1;
                }
                else
                {
                    speedAIswitch = -1;
                }
                    
            }
            else
            {
				if (0 < CheckMaxRollAngle)
				{
					speedAIswitch = 2;
				}
				else
				{
					speedAIswitch = -2;
				}
			}
		}

		/// <summary>
		/// Speed for one sample at a fixed 0.0033 s step, weighting accel x by 0.008 and gyro z by
		/// 0.007 after adding saturation offsets; returns 0 if it throws.
		/// </summary>
		public float CalcluateVelocity_time(float accel_x, float gyro_z)
		{
            try
            {
				float aa = Mathf.Abs(accel_x + QtManager.instance.SaturationCount_accel_x * 2);
				float bb = Mathf.Abs(gyro_z + QtManager.instance.SaturationCount_gyro_z * 0.1f);
				float cc = aa * PlayerClub.defaultClub.length * 0.008f / 0.0033f;
				float dd = bb * PlayerClub.defaultClub.length * 0.007f / 0.0033f;
				float ff = dd + cc;
				return ff;
			}
            catch
            {
                return 0;
            }
		}

        /// <summary>
        /// In OnPop, UseVelocity, UseVelocityMultiply and UseMaxAfterVelocityMultiply use the
        /// running accel y sum for moveVector.x, and the last of these also clamps it; every other
        /// value uses the current accel y.
        /// </summary>
        public enum ComputeType
        {
            none = 0,
            UseDirect = 1,
            UseMax = 2,
            Multiply = 3,
            UseMaxAfterMultiply = 4,
            UseMultiplyAfterMax = 5,
            UseVelocity = 6,
            UseVelocityMultiply = 7,
            UseMaxAfterVelocityMultiply = 8,
            totalTarget = 9,
            totalTargetParabloa = 10,
            totalTargetAI = 11,
        }

        public enum RotateCorrectionType
        {
            none = 0,
            Multiply = 1,
            InverseMultiply = 2,
            MultiplyBack = 3,
            InverseMultiplyBack = 4,
            DeleteExaggeration = 5,
            DeleteExaggerationIndividually = 6,
        }
	}
}
