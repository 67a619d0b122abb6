/*
 * Each frame, projects IndicatorObj into screen space and moves IndicatorUI to that point. Pixel
 * coordinates are scaled into ResolutionRef's canvas units first.
 */
using UnityEngine;


public class HoleIndicator : MonoBehaviour
{
    public Camera GameCamera;
    public GameObject Golfball;
    public GameObject IndicatorObj;
    public RectTransform ResolutionRef;
    public RectTransform IndicatorUI;
    float heightMag;
    float widthMag;

    public Vector3 screenpos;
    Vector3 movedpos;

    void Awake()
    {
        // Canvas size per screen pixel, computed once here, so later changes to the screen size
        // are not reflected.
        widthMag = ResolutionRef.sizeDelta.x / Screen.width;
        heightMag = ResolutionRef.sizeDelta.y / Screen.height;
    }

    void Update()
    {
        if (IndicatorObj != null)
        {
            screenpos = GameCamera.WorldToScreenPoint(IndicatorObj.transform.position);

            // z > 0 keeps points in front of the camera. Outside these bounds, IndicatorUI keeps
            // its last position.
            if (screenpos.z > 0 && screenpos.x < Screen.width && screenpos.x > 360)
            {
                // Both x and y are scaled to canvas units.
                screenpos.x = screenpos.x * widthMag;
                screenpos.y = screenpos.y * heightMag;
                IndicatorUI.anchoredPosition = screenpos;
            }
        }
    }
}
