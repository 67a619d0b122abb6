/*
 * Serializable pair linking a Unity runtime platform to a frame value.
 */
using System;
using UnityEngine;

[Serializable]
public struct FrameRateSetting
{
    public RuntimePlatform platform;
    public int frame;
}
