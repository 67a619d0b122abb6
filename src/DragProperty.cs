/*
 * Serializable pairing of a surface tag with its drag value.
 */
using UnityEngine;

[System.Serializable]
public class DragProperty
{
    public string tag;

    public float drag;
}
