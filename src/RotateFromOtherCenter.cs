/*
 * Copies a target's Euler rotation onto this object each frame, optionally wrapping and clamping
 * each angle, then remaps the components per axis so they can be swapped, negated or zeroed.
 */
using UnityEngine;

public class RotateFromOtherCenter : MonoBehaviour {

    public enum Axis {X,RX,Y,RY,Z,RZ,none};

    [SerializeField]
    private Vector3 temp = Vector3.zero;
    [SerializeField]
    private Vector3 rotation = Vector3.zero;

	public GameObject target;

	public Axis x;
	public Axis y;
	public Axis z;

	public bool applyLimit;
	public float limitAngle;

	public bool useTargetWorldRotation;
	public bool useResultWorldRotation;

	// Update is called once per frame
	void Update () 
	{
		if(target != null)
		{
			if(useTargetWorldRotation)
			rotation = target.transform.eulerAngles;
			else
				rotation = target.transform.localEulerAngles;

			temp = rotation;
			if(applyLimit)
			{
				// Euler angles come back as 0 to 360, so values above 180 become negative before
				// the symmetric clamp; with limitAngle 30, 350 becomes -10 and stays, while 200
				// becomes -160 and clamps to -30.
				if(180 < rotation.x)temp.x = rotation.x - 360;
				if(180 < rotation.y)temp.y = rotation.y - 360;
				if(180 < rotation.z)temp.z = rotation.z - 360;

				temp.x = Mathf.Clamp(temp.x, -limitAngle, limitAngle);
				temp.y = Mathf.Clamp(temp.y, -limitAngle, limitAngle);
				temp.z = Mathf.Clamp(temp.z, -limitAngle, limitAngle);				
			}
			rotation = temp;

			// Each output axis picks a source component; for example y set to RX writes
			// -rotation.x into y.
			temp.x = GetValueFromAxis(x, rotation);
			temp.y = GetValueFromAxis(y, rotation);
			temp.z = GetValueFromAxis(z, rotation);


			// The same flag that chose the source space also chooses whether the result is written
			// in world or local space.
			if(useTargetWorldRotation)
			this.transform.eulerAngles = temp;
			else
				this.transform.localEulerAngles = temp;
		}
	}

	/// <summary>
	/// Axis.none and any unmatched value return 0.
	/// </summary>
	public float GetValueFromAxis(Axis setting, Vector3 target)
	{
		float temp = 0;
		switch(setting)
		{
			
			case Axis.X:
			return target.x;

			case Axis.RX:
			return -target.x;

			case Axis.Y:
			return target.y;

			case Axis.RY:
			return -target.y;

			case Axis.Z:
			return target.z;

			case Axis.RZ:
			return -target.z;

			case Axis.none:
			return temp;
		}
		return temp;
	}


}
