// Stand-in for Unity's TouchScreenKeyboard and XR settings: there is no soft keyboard and no XR device here.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public static bool visible => false;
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
