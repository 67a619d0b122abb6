/*
 * Supplies air conditions for the flight model. Each humidity, temperature, wind-speed or
 * wind-direction reading adds a fresh random offset from the shared System.Random to a fixed seed.
 * getAirDensity combines the pressure with one humidity draw and one temperature draw. The
 * constructor runs SetValue, which creates the random source and turns REALITY_EFFECT on. With
 * REALITY_EFFECT off, every getter returns 0.
 */
using System;
using UnityEngine;

[System.Serializable]
public class Atmosphere 
{
    public static float DEFAULT_AIR_PRESSURE = 101.325f; // 1013
    public static float DEFAULT_WIND_SPEED = 0;
    public static float DEFAULT_WIND_DIRECTION = 0;
    public static float DEFAULT_TEMPERATURE = 18;
    public static float DEFAULT_HUMIDITY = 30;
    public static float DEFAULT_ALTITUDE = 0;
    //몰 공기 밀도 (kg/m3)
    public static float MOLECULAR_WEIGHT = 28.96f;
    public static float DEFAULT_AIR_DENSITY = 1.2013f;

    [SerializeField]
    private float pressure = DEFAULT_AIR_PRESSURE;
    float TEMPERATURE_SEED = DEFAULT_TEMPERATURE;
    float HUMIDITY_SEED = DEFAULT_HUMIDITY;
    float WIND_DIRECTION_SEED = 10.5f;
    float WIND_SPEED_SEED = 12.3f;

    System.Random random;
    public bool HOLDING;
    public bool REALITY_EFFECT = true;

    public Atmosphere()
    {
        SetValue();
    }
    public void SetValue()
    {
        random = new System.Random();
        REALITY_EFFECT = true;

        getAirDensity();
    }
    /// <summary>
    /// Density rises with pressure and falls with humidity and with temperature, which is in
    /// Celsius and shifted to kelvin. At the seeds (101.325, humidity 30, 18 degrees) this gives
    /// 3.4848 × (101.325 − 0.266) / 291.15 ≈ 1.21. Each call draws new humidity and temperature, so
    /// two calls rarely match.
    /// </summary>
    public float getAirDensity()
    {
        float density = 0;
        if (REALITY_EFFECT)
        {
            density = 3.4848f * (this.pressure - 0.003796f * this.getHumidity() * 2.338f) / (273.15f + this.getTemperature());
        }
        return density;
    }
    public float getWindDirection()
    {
        float windDirection = 0;
        if (REALITY_EFFECT)
        {
            windDirection = WIND_DIRECTION_SEED + (random.Next(0, 360) / 1.0f);
        }
        return windDirection;
    }
    public float getWindSpeed()
    {
        //m/s
        float windSpeed = 0;
        if (REALITY_EFFECT)
        {
            windSpeed = WIND_SPEED_SEED + (random.Next(-500, 500) / 100f);
        }
        return windSpeed;
    }
    public float getHumidity()
    {
        float humidity = 0;
        if (REALITY_EFFECT)
        {
            // Next excludes its upper bound, so humidity spans the seed −10.0 to +9.9, and
            // temperature below spans −0.5 to +0.49.
            humidity = HUMIDITY_SEED + (random.Next(-100, 100) / 10f);
        }
        return humidity;
    }
    public float getTemperature()
    {
        float temperature = 0;
        if (REALITY_EFFECT)
        {
            temperature = TEMPERATURE_SEED + (random.Next(-50, 50) / 100f);
        }
        return temperature;
    }
}
