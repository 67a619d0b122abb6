/*
 * ScreenRotate forces landscape-right, then allows both landscape sides and switches to
 * auto-rotation; portrait autorotation flags are left unchanged.
 */
using UnityEngine;

public class ScreenOrientation : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
	}
	
	public void ScreenRotate ()
	{
		Screen.orientation = UnityEngine.ScreenOrientation.LandscapeRight;
 		// Landscape mode
       Screen.autorotateToLandscapeRight = true;
       Screen.autorotateToLandscapeLeft = true;
       Screen.orientation = UnityEngine.ScreenOrientation.AutoRotation;
    }
}
