// Stand-in for Unity's TouchScreenKeyboard and XR settings. On a mobile platform the soft keyboard shows while an
// InputField has the focus, as Unity opens it; its area is not reported (a zero rect, as on devices that cannot read
// it). No XR device.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public static bool visible
        {
            get
            {
                if (!Application.isMobilePlatform) return false;
                foreach (UI.InputField f in Object.FindObjectsOfType<UI.InputField>()) if (f.isFocused) return true;
                return false;
            }
        }
        public static Rect area => new Rect(0, 0, 0, 0);
    }
}
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool isDeviceActive => false;
    }
}
