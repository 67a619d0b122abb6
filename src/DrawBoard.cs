using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Grid of LineRenderer children laid around `standard`, turned toward `cup`. Lines are built once
/// on enable and repositioned by MoveBoard, which indexes widthChilds and heightChilds with the
/// same loop bounds, so width and height must not change while enabled.
/// </summary>
public class DrawBoard : MonoBehaviour {
	//Color and width settings for line
	public Color color = Color.black;
	public Color spriteColor = Color.black;
	public Vector3 spriteScale = Vector3.one;
	public float lineWidth = 0.1f;

	//The number of rows and columns to be drawn
	public int width = 9;
	public int height = 9;

	//The interval between lines
	public float interval = 2.5f;

	//Elements for object movement
	public Transform standard;
	public Transform avatar;
	public Transform cup;

	//The speed of object movement
	public float velocity = 0.05f;

	public Material sharedMaterial;

	//The queueNumber of the shader used
	public int renderQueue = 3100;

	public Material sharedSpriteMaterial;

	//The queueNumber of the sprite shader used
	public int spriteRenderQueue = 3200;

	public Sprite directionSprite;

	public GameObject inputBoard;

	//It is managed as an array for line movement
	GameObject[,] heightChilds;
	GameObject[,] widthChilds;

	//Variables for screen controls
	[SerializeField] Vector3 resetEular = Vector3.zero;
	Vector3 delta = Vector3.zero;
	[SerializeField] Vector3 mousePos = Vector3.zero;
	[SerializeField] Vector3 preMousePos = Vector3.zero;
	PointerEventData cursor = new PointerEventData(EventSystem.current);
	List<RaycastResult> objectsHit = new List<RaycastResult>();
	bool drag = false;

	//The current ending point of straight line
	public Vector3 currEnd = Vector3.zero;
	Vector3 targetPosition = Vector3.zero;


	//Rotation value when reset
	[SerializeField] float resetRot;

	public GameObject CharacterPos;
	public GameObject CenterPos;

	[SerializeField] float rotateDisplacemnet;
	[SerializeField] float rotateOrigin;


	//Create an element to be drawn at the start of the scene
	private void OnEnable() {
		rotateDisplacemnet = 0;
		//Set the sharedmaterial
		if (sharedMaterial != null) {
			sharedMaterial.renderQueue = renderQueue;
		}
		if (sharedSpriteMaterial != null) {
			sharedSpriteMaterial.renderQueue = spriteRenderQueue;
		}


		if (standard != null) {
			//Track the starting point to draw
			widthChilds = new GameObject[width + (width % 2), height];
			Vector3 startPoint = new Vector3();
			Vector3 endPoint = new Vector3();

			//Apply direction when object tracking is set
			Quaternion rotation = Quaternion.identity;

			if (cup != null) {
				targetPosition = cup.position;
			}

			//Change the direction to a directedLine
			if (cup != null) {
				Vector3 angle = cup.position - standard.position;

				// Flattened so the grid only turns about the vertical axis. A cup straight above
				// or below `standard` leaves a zero vector, and the rotation from it is not
				// meaningful.
				angle.y = 0f;

				rotation = Quaternion.FromToRotation(Vector3.forward, angle);
			}

			//Draw horizontal from leftmost reference point 
			//The stopping condition condition to draw horizontal lines
			for (int x = -width / 2; x < width / 2 + width % 2; x++) {
				//Setting starting point
				startPoint = standard.position;

				//Modify line according to the interval from the starting point
				startPoint.x += x * interval;

				// Offsets are rotated about `standard`, so the grid pivots around the ball rather
				// than the world origin.
				Vector3 displacement = rotation * (startPoint - standard.position);


				startPoint = standard.position + displacement;

				//The end of the column is the beginning of the row
				endPoint.x = startPoint.x;
				endPoint.y = startPoint.y;

				//Set the starting point of the line to be drawn now to the point end of the current row
				endPoint.z = startPoint.z + interval;

				//Rotate here
				displacement = rotation * (endPoint - startPoint);

				//Displacemnt when flip
				Vector3 widthControlForward = (endPoint - startPoint).magnitude * displacement.normalized;

				// Each segment is one interval long along the rotated forward axis. SetObject
				// returns the segment end, which becomes the next start, so the height-1 segments
				// join into one line.
				endPoint.x = startPoint.x + widthControlForward.x;
				endPoint.y = startPoint.y + widthControlForward.y;
				endPoint.z = startPoint.z + widthControlForward.z;

				//Create a row each time a vertical line is drawn
				//The stopping condition to draw a vertical line
				for (int z = 0; z < height - 1; z++) {
					endPoint = startPoint + widthControlForward;
					//Draw a row
					startPoint = SetObject(startPoint, endPoint, rotation, widthChilds, x + width / 2, z, true, false);
				}
			}


			//Plot the starting point to horizontal
			heightChilds = new GameObject[height, width + (width % 2)];

			//Vertical drawing Stopping conditoin
			for (int x = 0; x < height; x++) {
				//Setting the starting point
				startPoint = standard.position;

				//Set the starting point to the farthest left point
				startPoint.x = startPoint.x - interval * (width / 2);

				//The starting point is determined by the interval until the height required for vertical drawing
				startPoint.z += x * interval;

				// Rows start at the leftmost column, -interval*(width/2) from `standard`, then
				// step by one interval toward the cup.
				Vector3 displacement = rotation * (startPoint - standard.position);

				startPoint = standard.position + displacement;

				//A lateral line is drawn each time a lengthwise line is drawn
				for (int y = -width / 2 + (width % 2); y < width / 2 + (width % 2); y++) {
					endPoint.x = startPoint.x + interval;
					endPoint.y = startPoint.y;
					endPoint.z = startPoint.z;

					//Displacemnt when flip
					displacement = rotation * (endPoint - startPoint);

					// Always equals interval, since endPoint was placed exactly one interval along
					// x.
					float heightControlWidth = (endPoint - startPoint).magnitude;

					displacement = displacement.normalized;

					float z = startPoint.z;
					float heightControlForward = heightControlWidth * displacement.z;
					float x1 = startPoint.x + heightControlWidth * displacement.x;
					float y1 = startPoint.y + heightControlWidth * displacement.y; ;

					float z1 = z + heightControlForward;

					// Columns left of centre (y <= 0) are passed flip=false, so DrawBoardLine
					// receives their points reversed.
					endPoint = new Vector3(x1, y1, z1);

					//Rotate here
					startPoint = SetObject(startPoint, endPoint, rotation, heightChilds, x, y + width / 2, (0 < y), true);
				}
			}

			// Snaps the freshly built grid to the saved rotation. MoveBoard recomputes the
			// rotation with Euler y only.
			MoveToDrag(rotateOrigin + rotateDisplacemnet);
		}

		// Only seeds currEnd when it is still zero. MoveToDrag has already set it whenever
		// `standard` is assigned.
		if (cup != null && currEnd == Vector3.zero) {
			currEnd = cup.position;
		}
	}

	/// <summary>
	/// Children are destroyed so OnEnable can rebuild the grid. Destroy is deferred to the end of
	/// the frame, so the arrays keep references until then.
	/// </summary>
	private void OnDisable() {
		for (int i = 0; i < transform.childCount; i++) {
			Destroy(transform.GetChild(i).gameObject);
		}
	}

	public bool Drag { get => drag; }

	public void Reset() {
		resetEular = Vector3.zero;
		mousePos = Vector3.zero;
		delta = Vector3.zero;
		rotateOrigin = 0;
		rotateDisplacemnet = 0;
		MoveToDrag(rotateOrigin + rotateDisplacemnet);
	}

	void MoveToDrag(float dis) {
		// MoveBoard reads the child arrays, which exist only after OnEnable has run.
		if (!enabled || !gameObject.activeInHierarchy || standard == null) { return; }

		Vector3 line = Vector3.forward;

		if (cup != null) {
			line = cup.position - standard.position;
		}

		// Turns the ball-to-cup direction by `dis` degrees about the vertical axis and places it
		// back at the ball, giving the point the grid faces.
		line = Quaternion.Euler(0, dis, 0) * line + standard.position;

		currEnd = line;
		MoveBoard(line.x, line.y, line.z);
	}

	//Function to set the element to draw
	Vector3 SetObject(Vector3 startPoint, Vector3 End, Quaternion rotation, GameObject[,] container, int row, int column, bool flip, bool horizontal) {
		//Draw a line by assigning a component to the element to be drawn
		GameObject Element = new GameObject();

		// Kept inactive until DrawBoardLine's fields are set. Its OnEnable starts sampling the
		// terrain, so it must not run with zero endpoints.
		Element.SetActive(false);
		Element.transform.SetParent(transform);

		//Line settings
		var lineRen = Element.AddComponent<LineRenderer>();

		//Material and renderQueue setting
		if (sharedMaterial != null) {
			lineRen.sharedMaterial = sharedMaterial;
		}

		//color
		lineRen.startColor = color;
		lineRen.endColor = color;

		//width
		lineRen.startWidth = lineWidth;
		lineRen.endWidth = lineWidth;

		var spriteRen = Element.AddComponent<SpriteRenderer>();
		spriteRen.color = spriteColor;
		if (directionSprite != null) {
			spriteRen.sprite = directionSprite;
		}

		if (sharedSpriteMaterial != null) {
			spriteRen.sharedMaterial = sharedSpriteMaterial;
		}

		Element.transform.localScale = spriteScale;

		//Locking
		var boardLine = Element.AddComponent<DrawBoardLine>();
		boardLine.horizontal = horizontal;
		boardLine.flip = flip;
		boardLine.velocity = velocity;
		boardLine.direction = rotation;
		// Half the width is used as the lift above the terrain.
		boardLine.linewidth = lineWidth / 2;

		// flip decides which end becomes Point. DrawBoardLine picks its right or left angle and
		// its slope sign from the Point-to-End direction.
		if (flip) {
			boardLine.Point = startPoint;
			boardLine.End = End;
		} else {
			boardLine.Point = End;
			boardLine.End = startPoint;
		}

		Element.SetActive(true);
		container[row, column] = Element;

		return End;
	}

    public float InitRotation { set => rotateOrigin = value; }

    /// <summary>
    /// Steps the grid by 10 degrees. Unlike MoveToDrag, this does not update currEnd.
    /// </summary>
    void MoveLeft() {
		rotateDisplacemnet -= 10;
		//New point
		Vector3 line = Vector3.forward;

		if (cup != null) {
			line = cup.position - standard.position;
		}

		line = Quaternion.Euler(0, rotateDisplacemnet, 0) * line + standard.position;

		MoveBoard(line.x, line.y, line.z);
	}

	void MoveRight() {
		rotateDisplacemnet += 10;
		//New point
		Vector3 line = Vector3.forward;

		if (cup != null) {
			line = cup.position - standard.position;
		}

		line = Quaternion.Euler(0, rotateDisplacemnet, 0) * line + standard.position;

		MoveBoard(line.x, line.y, line.z);
	}

	void MoveBoard(float x, float y, float z) {
		targetPosition.x = x;
		targetPosition.y = y;
		targetPosition.z = z;

		//Track the starting point to draw
		if (standard != null) {
			Vector3 startPoint;
			Vector3 endPoint;

			//Apply direction when object tracking is set
			Quaternion rotation = Quaternion.identity;

			//Change the direction to a directedLine
			if (cup != null) {
				Vector3 angle = targetPosition - standard.position;

				rotation = Quaternion.FromToRotation(Vector3.forward, angle);

				// Keeps only the yaw, so a slope between ball and target does not tilt the grid.
				rotation = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
			}

			//Draw horizontal from leftmost reference point 
			//The stopping condition condition to draw horizontal lines
			for (int x1 = -width / 2; x1 < width / 2 + width % 2; x1++) {
				//Setting starting point
				startPoint = standard.position;

				//Modify line according to the interval from the starting point
				startPoint.x += x1 * interval;

				Vector3 displacement = rotation * (startPoint - standard.position);

				startPoint = standard.position + displacement;

				//Create a row each time a vertical line is drawn
				//The stopping condition to draw a vertical line
				for (int z1 = 0; z1 < height - 1; z1++) {
					//The end of the column is the beginning of the row
					endPoint.x = startPoint.x;
					endPoint.y = startPoint.y;

					//Set the starting point of the line to be drawn now to the point end of the current row
					endPoint.z = startPoint.z + interval;

					//Rotate here
					displacement = rotation * (endPoint - startPoint);

					endPoint = startPoint + displacement;


					//Draw a row
					startPoint = MoveObject(widthChilds[x1 + width / 2, z1], startPoint, endPoint, rotation, true, false);
				}
			}


			//Plot the starting point to horizontal

			//Vertical drawing Stopping conditoin
			for (int z2 = 0; z2 < height; z2++) {
				//Setting the starting point
				startPoint = standard.position;

				//Set the starting point to the farthest left point
				startPoint.x = startPoint.x - interval * (width / 2);

				//The starting point is determined by the interval until the height required for vertical drawing
				startPoint.z += z2 * interval;

				Vector3 displacement = rotation * (startPoint - standard.position);

				startPoint = standard.position + displacement;

				//A lateral line is drawn each time a lengthwise line is drawn
				for (int x2 = -width / 2 + (width % 2); x2 < width / 2 + (width % 2); x2++) {
					endPoint.x = startPoint.x + interval;
					endPoint.y = startPoint.y;
					endPoint.z = startPoint.z;

					//Rotate here
					displacement = rotation * (endPoint - startPoint);

					endPoint = startPoint + displacement;

					//Rotate here
					startPoint = MoveObject(heightChilds[z2, x2 + width / 2], startPoint, endPoint, rotation, (0 < x2), true);
				}
			}
		}
	}

	//Function to set the element to draw
	Vector3 MoveObject(GameObject target, Vector3 startPoint, Vector3 End, Quaternion rotation, bool flip, bool horizontal) {
		// Only updates endpoints. The terrain is resampled only when MovePosition runs or the
		// object is re-enabled.
		GameObject Element = target;

		LineRenderer lineRen = Element.GetComponent<LineRenderer>();

		//Locking
		var boardLine = Element.GetComponent<DrawBoardLine>();
		boardLine.horizontal = horizontal;
		boardLine.flip = flip;
		boardLine.velocity = velocity;
		boardLine.direction = rotation;
		boardLine.linewidth = lineWidth / 2;

		if (flip) {
			boardLine.Point = startPoint;
			boardLine.End = End;
		} else {
			boardLine.Point = End;
			boardLine.End = startPoint;
		}

		return End;
	}
}
