using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 센서 원시값 → 자세(쿼터니언) 변환 매니저.
/// BLEManager 가 AsyncServer 에 넣은 원시 샘플(가속도/자이로 카운트)을 백그라운드 작업(taskTester1)에서 꺼내
/// 단위 변환 후 Madgwick IMU 필터로 자세를 갱신하고, 11개 float 샘플로 quats1 에 쌓는다.
///   quats1 샘플: [0..3] 쿼터니언 x,y,z,w / [4] 샘플 간격(초) / [5..7] 가속도(g) / [8..10] 자이로(rad/s)
/// quats1 은 SwingCurve 가 같은 큐 객체로 lock 하고 꺼내 쓴다.
/// </summary>
public class QtManager : MonoBehaviour
{
    public static QtManager instance;

    /// <summary>센서 측정 범위 설정 (가속도 g / 자이로 °/s)</summary>
    public enum Res
    {
        Accel_2g_Gyro_250,
        Accel_4g_Gyro_2000,
        Accel_8g,
        Accel_16g,
        Gyro_2000,
        Accel_2g_Gyro_2000,
    }

    public Res res = Res.Accel_4g_Gyro_2000;

    // 변환된 샘플 큐 (lock 은 큐 자신)
    public Queue<float[]> quats1 = new Queue<float[]>();
    // 현재 자세 추정값 (필터의 이전 상태)
    public Quaternion quat1 = Quaternion.identity;

    // Madgwick 필터 이득
    public float beta = 0.1f;

    // 가속도 → 헤드 속도 보정 계수 (씬에서 조정)
    public float Accel_Correction = 1f;
    // 초당 샘플 수 (샘플 간격에서 갱신)
    public int FrameRate = 250;

    // 포화(측정 범위 끝) 카운터
    public int SaturationCount_accel_x = 0;
    public int SaturationCount_gyro_z = 0;
    public int Gyro_X_Saturation_Count = 0;
    public float Accel_X_Saturation = 0f;
    public const short SaturationLimit = 32700;

    public float pre_x_accel = 0f;

    private volatile bool _running = false;

    void Awake()
    {
        instance = this;
    }

    void OnDisable()
    {
        _running = false;
    }

    /// <summary>쌓인 샘플과 포화 카운터를 비운다. 현재 자세(quat1)는 그대로 둔다.</summary>
    public void ClearQuats()
    {
        lock (quats1)
        {
            quats1.Clear();
        }
        SaturationCount_accel_x = 0;
        Gyro_X_Saturation_Count = 0;
        Accel_X_Saturation = 0f;
    }

    /// <summary>
    /// 변환 작업 시작. BLEManager.processing 이 true 인 동안 돈다. 이미 돌고 있으면 다시 시작하지 않는다.
    /// </summary>
    public void taskTester1()
    {
        BLEManager ble = BLEManager.instance;
        if (ble == null) return;
        ble.processing = true;
        if (_running) return;
        _running = true;
        Task.Run(() =>
        {
            try
            {
                while (_running && ble.processing)
                {
                    float[] raw = ble.asyncServer != null ? ble.asyncServer.GetQuar() : null;
                    if (raw == null)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    Process(raw);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                _running = false;
            }
        });
    }

    /// <summary>
    /// 원시 샘플 하나 처리. raw = [ax, ay, az, gx, gy, gz, frame, ex1, ex2, interval(ms), 0] (카운트 단위)
    /// </summary>
    public void Process(float[] raw)
    {
        Vector3 accel = new Vector3(raw[0], raw[1], raw[2]) * AccelScale(res);
        Vector3 gyro = new Vector3(raw[3], raw[4], raw[5]) * GyroScale(res);
        if (res == Res.Gyro_2000) accel = Vector3.zero;

        float dt = raw[9] > 0f ? raw[9] * 0.001f : 1f / FrameRate;
        FrameRate = Mathf.RoundToInt(1f / dt);

        // 측정 범위 끝에 닿은 샘플 수
        if (Mathf.Abs(raw[0]) >= SaturationLimit)
        {
            SaturationCount_accel_x++;
            Accel_X_Saturation += Mathf.Abs(accel.x);
        }
        if (Mathf.Abs(raw[3]) >= SaturationLimit)
        {
            Gyro_X_Saturation_Count++;
        }

        quat1 = MadgwickAHRSupdateIMU(gyro, accel, dt, quat1);

        float[] sample = new float[11];
        sample[0] = quat1.x;
        sample[1] = quat1.y;
        sample[2] = quat1.z;
        sample[3] = quat1.w;
        sample[4] = dt;
        sample[5] = accel.x;
        sample[6] = accel.y;
        sample[7] = accel.z;
        sample[8] = gyro.x;
        sample[9] = gyro.y;
        sample[10] = gyro.z;
        lock (quats1)
        {
            quats1.Enqueue(sample);
        }
    }

    /// <summary>가속도 카운트 → g (범위 / 32768)</summary>
    public static float AccelScale(Res r)
    {
        switch (r)
        {
            case Res.Accel_2g_Gyro_250:
            case Res.Accel_2g_Gyro_2000: return 2f / 32768f;
            case Res.Accel_8g: return 8f / 32768f;
            case Res.Accel_16g: return 16f / 32768f;
            default: return 4f / 32768f;
        }
    }

    /// <summary>자이로 카운트 → rad/s (범위 / 32768 × π/180)</summary>
    public static float GyroScale(Res r)
    {
        if (r == Res.Accel_2g_Gyro_250) return 250f / 32768f * Mathf.Deg2Rad;
        return 2000f / 32768f * Mathf.Deg2Rad;
    }

    /// <summary>
    /// Madgwick IMU 필터 한 스텝. gyro 는 rad/s, accel 은 단위 무관(정규화), dt 는 초.
    /// 자이로 적분 쿼터니언 변화율에서 중력 방향 오차의 기울기(β 배)를 빼고 적분한 뒤 정규화한다.
    /// 가속도가 0 이면 자이로 적분만 한다.
    /// </summary>
    public Quaternion MadgwickAHRSupdateIMU(Vector3 gyro, Vector3 accel, float dt, Quaternion q)
    {
        float q0 = q.w, q1 = q.x, q2 = q.y, q3 = q.z;
        float gx = gyro.x, gy = gyro.y, gz = gyro.z;
        float ax = accel.x, ay = accel.y, az = accel.z;

        // 자이로에 의한 변화율 q' = ½ q ⊗ (0, ω)
        float qDot1 = 0.5f * (-q1 * gx - q2 * gy - q3 * gz);
        float qDot2 = 0.5f * (q0 * gx + q2 * gz - q3 * gy);
        float qDot3 = 0.5f * (q0 * gy - q1 * gz + q3 * gx);
        float qDot4 = 0.5f * (q0 * gz + q1 * gy - q2 * gx);

        if (!(ax == 0f && ay == 0f && az == 0f))
        {
            float recipNorm = 1f / Mathf.Sqrt(ax * ax + ay * ay + az * az);
            ax *= recipNorm;
            ay *= recipNorm;
            az *= recipNorm;

            // 목적함수 f = 추정 중력 방향 − 측정 가속도 방향, 기울기 ∇f = Jᵀ f
            float f1 = 2f * (q1 * q3 - q0 * q2) - ax;
            float f2 = 2f * (q0 * q1 + q2 * q3) - ay;
            float f3 = 2f * (0.5f - q1 * q1 - q2 * q2) - az;

            float s0 = -2f * q2 * f1 + 2f * q1 * f2;
            float s1 = 2f * q3 * f1 + 2f * q0 * f2 - 4f * q1 * f3;
            float s2 = -2f * q0 * f1 + 2f * q3 * f2 - 4f * q2 * f3;
            float s3 = 2f * q1 * f1 + 2f * q2 * f2;

            float sNorm = Mathf.Sqrt(s0 * s0 + s1 * s1 + s2 * s2 + s3 * s3);
            if (sNorm > 0f)
            {
                recipNorm = 1f / sNorm;
                qDot1 -= beta * s0 * recipNorm;
                qDot2 -= beta * s1 * recipNorm;
                qDot3 -= beta * s2 * recipNorm;
                qDot4 -= beta * s3 * recipNorm;
            }
        }

        q0 += qDot1 * dt;
        q1 += qDot2 * dt;
        q2 += qDot3 * dt;
        q3 += qDot4 * dt;

        float n = Mathf.Sqrt(q0 * q0 + q1 * q1 + q2 * q2 + q3 * q3);
        if (n <= 0f) return Quaternion.identity;
        n = 1f / n;
        return new Quaternion(q1 * n, q2 * n, q3 * n, q0 * n);
    }
}
