/*
 * Holds a device name and two UI Text references set in the inspector, with no behavior of its
 * own.
 */
using UnityEngine;
using UnityEngine.UI;

public class GetDeviceInfo : MonoBehaviour
{
    public string deviceName;
    public Text DebugText;
    public Text DebugText2;
}
