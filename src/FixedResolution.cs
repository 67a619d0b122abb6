using UnityEngine;

/// <summary>
/// Keeps the app's main camera at the fixed 16:9 layout the UI was made for: on a screen of another
/// shape the camera's viewport is letter- or pillar-boxed to the largest centred 16:9 rect.
/// Other scripts read <see cref="maincamera"/> as the app's camera.
/// </summary>
public class FixedResolution : MonoBehaviour
{
    public Camera maincamera;
    public float targetWidth = 1920f;
    public float targetHeight = 1080f;

    int _w, _h;

    void Start()
    {
        if (maincamera == null) maincamera = Camera.main;
        Apply();
    }

    void Update()
    {
        // 화면 크기가 바뀌었을 때만 다시 맞춘다
        if (Screen.width != _w || Screen.height != _h) Apply();
    }

    void Apply()
    {
        _w = Screen.width; _h = Screen.height;
        if (maincamera == null || _w <= 0 || _h <= 0) return;
        float target = targetWidth / targetHeight;
        float screen = (float)_w / _h;
        if (screen > target)
        {
            // 화면이 더 넓다: 좌우를 비운다
            float w = target / screen;
            maincamera.rect = new Rect((1f - w) * 0.5f, 0f, w, 1f);
        }
        else
        {
            // 화면이 더 높다: 위아래를 비운다
            float h = screen / target;
            maincamera.rect = new Rect(0f, (1f - h) * 0.5f, 1f, h);
        }
    }
}
