/*
 * Writes this object's local Euler angles into a UI Text each frame as "Angle : (x, y, z)", while
 * the Text is assigned and enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;

public class RotationOuput : MonoBehaviour {

	public Text text;
	private StringBuilder stringbuilder = new StringBuilder();

	// Update is called once per frame
	void Update () 
	{
		if(text != null && text.enabled)
		{
			// One builder is cleared and reused instead of allocating a new one each frame.
			stringbuilder.Remove(0, stringbuilder.Length);
			stringbuilder.Append("Angle : (");
			stringbuilder.Append(transform.localEulerAngles.x);
			stringbuilder.Append(", ");
			stringbuilder.Append(transform.localEulerAngles.y);
			stringbuilder.Append(", ");
			stringbuilder.Append(transform.localEulerAngles.z);
			stringbuilder.Append(")");
			text.text = stringbuilder.ToString();
		}
	}
}
