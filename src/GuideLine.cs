/*
 * Each frame, stretches a two-point line from the start transform to the ground under the end
 * transform, found by a ray cast straight down from height 1000.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuideLine : MonoBehaviour {
	public LineRenderer line;
	public Transform start;
	public Transform end;

	RaycastHit hitInfo;

	private void OnEnable() {

	}

	void Update() {
		if (line != null && start != null && end != null) {
			Vector3 startPoint = start.position;

			Vector3 endPoint = end.position;
			endPoint.y = 1000;

			Physics.Raycast(endPoint, Vector3.down, out hitInfo);

			endPoint = hitInfo.point;
			endPoint.y += 0.05f;

			line.SetPosition(0, startPoint);
			line.SetPosition(1, endPoint);
		}
	}
}
