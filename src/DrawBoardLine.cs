using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One grid line is draped over the terrain in 10 segments. Its sprite slides along the line only
/// when the line runs downhill from Point to End.
/// </summary>
public class DrawBoardLine : MonoBehaviour {
	public Vector3 Point = Vector3.zero;
	public Vector3 End = Vector3.zero;

	Vector3[] vertices = new Vector3[11];


	//Provides an offset to correct for the movement direction and the progressive direction
	public bool horizontal;
	public bool flip;

	public float velocity = 0.05f;

	float lerp;

	public float linewidth = 0.05f;

	//The angle between the line to be tattooed and the direction in which it will be tattooed
	public Quaternion direction = Quaternion.identity;

	//Calculating angle boundaries based on direction
	float leftAngle;
	float rightAngle;
	float FowardAngle;

	//Adjusting the delineation by determining the direction of movement away from the line
	float height;
	private int depatureIndex = 5;
	private void OnEnable() {
		lerp = 0;

		depatureIndex = 5;

		LineRenderer renderer = transform.GetComponent<LineRenderer>();

		DrawBoard Board = null;

		if (transform.parent != null) {
			Board = transform.parent.GetComponent<DrawBoard>();
		}

		StartCoroutine(SetPosition(renderer, Board));
	}

	IEnumerator SetPosition(LineRenderer renderer, DrawBoard drawboard) {
		// Waits one frame so DrawBoard finishes setting Point, End and direction after
		// AddComponent.
		yield return null;

		if (renderer != null) {
			//The number of lines to generate should be tenth to draw most of the contoured terrain
			renderer.positionCount = 11;

			//Determining the point for the contoured terrain
			for (int i = 0; i <= 10; i++) {
				//Divide the line by i to create a division point where the lines are evenly spaced
				Vector3 verticesPoint = Vector3.Lerp(Point, End, i * 0.1f);

				// Casts from high above so every sample starts over the terrain.
				verticesPoint.y = 10000;

				RaycastHit hitInfo;

				//A ray is projected downward from above each division point
				Physics.Raycast(verticesPoint, Vector3.down, out hitInfo);

				// drawboard is null when the parent has no DrawBoard, and the comparison is
				// then skipped.
				if (drawboard != null && (hitInfo.transform == drawboard.standard || hitInfo.transform == drawboard.avatar)) {
					//When the ball or the avatar is hit, cast again from slightly below the hit point
					verticesPoint.y = hitInfo.point.y - 0.001f;

					Physics.Raycast(verticesPoint, Vector3.down, out hitInfo);
				}

				//The point where the sounding topographic line meets the terrain
				vertices[i] = hitInfo.point;

				//Anchoring a generic point to a terrain to provide a lift of the line width
				vertices[i].y += linewidth;

			}

			//These points are handed over to the Renderer and drawn with a line
			renderer.SetPositions(vertices);

			// After sampling, Point and End sit on the terrain, so a later MovePosition starts
			// from draped points.
			Point = vertices[0];
			End = vertices[10];

			if (depatureIndex < vertices.Length) {
				transform.position = vertices[depatureIndex];
			}
		}

		//Finds the angle between the defined direction and the angle at which the movement occurs
		//Move
		Vector3 angle = (End - Point).normalized;

		//Angle between orientation to the Terrain
		leftAngle = Vector3.Angle(direction * Vector3.left, angle);
		rightAngle = Vector3.Angle(direction * Vector3.right, angle);

		//This allows you to change the direction to face more
		FowardAngle = Vector3.Angle(direction * Vector3.forward, angle);

		// Negative when End is lower than Point. Update moves the sprite only in that case.
		height = angle.y;
	}

	public IEnumerator MovePosition(LineRenderer renderer, DrawBoard drawboard) {
		yield return null;

		if (renderer != null) {
			//Determining the point for the contoured terrain
			for (int i = 0; i <=10; i++) {
				//Divide the line by i to create a division point where the lines are evenly spaced
				Vector3 verticesPoint = Vector3.Lerp(Point, End, i * 0.1f);

				verticesPoint.y = 10000;

				RaycastHit hitInfo;

				//A ray is projected downward from above each division point
				Physics.Raycast(verticesPoint, Vector3.down, out hitInfo);

				// The ball is matched by tag here, while SetPosition compares against
				// drawboard.standard.
				if (hitInfo.transform.tag == "GolfBall" || hitInfo.transform == drawboard.avatar || hitInfo.transform.tag == "BallCollider"){
					//When the ball or the avatar is hit, cast again from slightly below the hit point
					verticesPoint.y = hitInfo.point.y - 0.001f;

					Physics.Raycast(verticesPoint, Vector3.down, out hitInfo);
				}

				//The point where the sounding topographic line meets the terrain
				vertices[i] = hitInfo.point;

				//Anchoring a generic point to a terrain to provide a lift of the line width
				vertices[i].y += linewidth;
			}

			//These points are handed over to the Renderer and drawn with a line
			renderer.SetPositions(vertices);

			Point = vertices[0];
			End = vertices[10];

			if (depatureIndex < vertices.Length) {
				transform.position = vertices[depatureIndex];
			}
		}

		//Finds the angle between the defined direction and the angle at which the movement occurs
		//Move
		Vector3 angle = (End - Point).normalized;

		//Angle between orientation to the Terrain
		leftAngle = Vector3.Angle(direction * Vector3.left, angle);
		rightAngle = Vector3.Angle(direction * Vector3.right, angle);

		//This allows you to change the direction to face more
		FowardAngle = Vector3.Angle(direction * Vector3.forward, angle);

		height = angle.y;
	}

	private void Update() {

		float angle;

		if (horizontal) {
			//Select angle to move depending on right or left side movement
			if (flip) {
				//For right-shifted horizontal lines, select the right boundary
				angle = rightAngle;
			} else {
				//For left-shifted horizontal lines, select the left boundary
				angle = leftAngle;
			}
		} else {
			//For vertical lines, select the straight-ahead boundary
			angle = FowardAngle;
		}
		//Adjusting movement speed
		float displacement = angle * velocity * Time.deltaTime;

		// Angles are in degrees, so any angle above 1 is capped at velocity per second. For
		// velocity 0.05, one segment takes about 20 s.
		if (velocity * Time.deltaTime < displacement) { displacement = velocity * Time.deltaTime; }

		//Increase the lerp value to move it towards the end from the beginning, and if the lerp reaches the end, it will become the next starting point, moving to the end point of the next ideal
		if (lerp + displacement < 1) {
			lerp += displacement;
		} else {
			// Carries the overshoot into the next segment so the speed stays steady.
			lerp = (lerp + displacement) - 1;
			depatureIndex = depatureIndex + 1;
		}		

		// Index 10 has no following point, so the sprite wraps back to the first segment.
		if (vertices.Length <= depatureIndex + 1) {
			depatureIndex = 0;
		}

		//If the height value of the line is below 0, it moves along the downward slope, otherwise it stays in place.
		if (height < 0) {
			transform.position = Vector3.Lerp(vertices[depatureIndex], vertices[depatureIndex + 1], lerp);
		}

		//The rotation angle is calculated based on the starting point and the ending point of the local rotational movement
		Vector3 newRotation = (vertices[depatureIndex + 1] - vertices[depatureIndex]).normalized;

		// The second rotation turns the sprite's up axis to face forward before it is aligned with
		// the segment.
		transform.rotation = Quaternion.FromToRotation(Vector3.forward, newRotation) * Quaternion.FromToRotation(Vector3.up, Vector3.forward);
	}
}
