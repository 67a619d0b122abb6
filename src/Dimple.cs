/*
 * Holds a dimple pattern's distance, height, count and type as plain fields with getters and
 * setters; Ball keeps one and reads and writes only its count.
 */
using UnityEngine;

public class Dimple
{
    float distance;
    float height;
    int count;
    int type;
    public void setDistance(float disantce)
    {
        this.distance = disantce;
    }
    public float getDistance()
    {
        return distance;
    }
    public void setHeight(float height)
    {
        this.height = height;
    }
    public float getHeight()
    {
        return height;
    }
    public void setCount(int count)
    {
        this.count = count;
    }
    public int getCount()
    {
        return count;
    }
    public void setType(int type)
    {
        this.type = type;
    }
    public int getType()
    {
        return type;
    }
}
