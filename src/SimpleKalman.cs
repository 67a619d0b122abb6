/*
 * Smooths a stream of measurements with a one-dimensional Kalman filter whose gain and error state
 * are static, so all callers share one filter.
 */
using TalvaTo;
using UnityEngine;
using UnityEngine.UI;

public class SimpleKalman
{
    private static double Q = 0.00001;
    private static double R = 0.0001;
    private static double P = 1, X = 0, K;
    private static void measurementUpdate()
    {
        // On the first call, with P at 1, this gives K of about 0.9999.
        K = (P + Q) / (P + Q + R);
        P = R * (P + Q) / (R + P + Q);
    }

    public static double update(double measurement)
    {
        measurementUpdate();
        var result = X + (measurement - X) * K;
        X = result;
        return result;
    }

    public static void ResetParameters()
    {
        Q = 0.001;
        R = 0.01;
        P = 1; X = 0; K = 0;
    }
}
