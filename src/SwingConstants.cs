/// <summary>
/// Compile-time constants for swing measurement: normalization and time step, head velocity cap and
/// formula terms, saturation correction, shaft and smash factor adjustments, putter and club
/// limits, default club and ball specs, IMU scales, and BLE and recording limits. Because they are
/// const, their values are built into callers at compile time, so changing one requires rebuilding
/// every assembly that reads it.
/// </summary>
public static class SwingConstants
{
    public const float VELOCITY_NORMALIZATION_DIVISOR = 14000f;
    public const float IMPACT_DT = 0.0033f;
    public const float HEAD_VELOCITY_CAP_KMH = 130f;
    public const float SATURATION_CORRECTION_ACCEL = 0.1f;
    public const float SATURATION_GYRO_SPEED_FACTOR = 0.0115f;
    public const float SATURATION_GYRO_THRESHOLD = 34.85f;
    public const float SATURATION_ACCEL_THRESHOLD = -3.9f;
    public const float SATURATION_CORRECTION_STEP = 0.1f;
    public const float SATURATION_CORRECTION_MIN = 0.1f;
    /// <summary>
    /// 67 below short.MaxValue (32767), near the top of the signed 16-bit range.
    /// </summary>
    public const short SATURATION_RAW_THRESHOLD = 32700;
    public const float X_ANGLE_BASE_CORRECTION = 49f;
    public const float X_ANGLE_DIVIDE_CORRECTION = 60f;
    /// <summary>
    /// The stiff, regular and soft corrections step up by 2: 2, 4, 6.
    /// </summary>
    public const float SHAFT_STIFF_CORRECTION = 2f;
    public const float SHAFT_REGULAR_CORRECTION = 4f;
    public const float SHAFT_SOFT_CORRECTION = 6f;
    public const float SMASH_FACTOR_MIN = 0.8f;
    public const float SMASH_FACTOR_GAP_DIVISOR = 36f;
    public const float SMASH_FACTOR_OFFSET = 0.068f;
    public const float SMASH_FACTOR_GAP_THRESHOLD = 3f;
    public const float PUTTER_VELOCITY_MULTIPLIER = 2.7f;
    public const int PUTTER_VELOCITY_FRAME_COUNT = 21;
    public const float PUTTER_LIMIT_UNIT = 2f;
    public const float CLUB_LIMIT_UNIT = 10f;
    public const float DEFAULT_CLUB_LENGTH_CM = 91.9f;
    public const float DEFAULT_CLUB_WEIGHT_G = 498f;
    public const float DEFAULT_BALL_WEIGHT_G = 45.93f;
    public const float HEAD_VELOCITY_BASE_NUMERATOR = 160f;
    public const float HEAD_VELOCITY_HEIGHT_FACTOR = 5f;
    public const float HEAD_VELOCITY_DENOMINATOR = 170f;
    public const float TOP_POINT_MIN_TIME = 0.25f;
    /// <summary>
    /// Each doubling of the accelerometer range halves the scale: 16384, 8192, 4096, 2048.
    /// </summary>
    public const float ACCEL_SCALE_2G = 16384f;
    public const float ACCEL_SCALE_4G = 8192f;
    public const float ACCEL_SCALE_8G = 4096f;
    public const float ACCEL_SCALE_16G = 2048f;
    public const float GYRO_SCALE_250DPS = 7509f;
    public const float GYRO_SCALE_2000DPS = 939f;
    public const short GYRO_ZERO_BAND_250DPS = 512;
    /// <summary>
    /// One eighth of the 250 dps zero band: 512 / 8 = 64.
    /// </summary>
    public const short GYRO_ZERO_BAND_2000DPS = 64;
    public const int IMU_SAMPLING_RATE = 250;
    public const int BLE_MTU_REQUEST = 180;
    public const int BLE_RSSI_MIN = -90;
    public const int MAX_RECORDING_COUNT = 15;
}
