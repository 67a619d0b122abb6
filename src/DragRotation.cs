/*
 * Turns the target about its vertical axis from horizontal drags over inputBoard, at half a degree
 * per pixel. Public Rotate overloads add turns for buttons, gesture gaps and look-at targets.
 * Every programmatic rotation sets noCam and drag. With no mouse button held, the next Update
 * treats drag as a finished gesture, snapshots the new rotation and clears the flag. Enabling runs
 * Reset, which shows rotBtns and clears noCam, and disabling hides rotBtns.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class DragRotation : MonoBehaviour
{
    private Vector3 preMousePos = Vector3.zero;

    private Vector3 mousePos = Vector3.zero;

    private Vector3 delta = Vector3.zero;

    private Vector3 resetEular = Vector3.zero;

    private PointerEventData cursor = new PointerEventData(EventSystem.current);

    private List<RaycastResult> objectsHit = new List<RaycastResult>();

    

    

    public GameObject target;

    public GameObject inputBoard;

    public GameObject rotBtns;

    

    /// <summary>
    /// Multiplier applied to xgap in Rotate(float); a negative value reverses the direction of the
    /// turn.
    /// </summary>
    public float Debug;

    private float resetRot;

    public bool drag;

    public bool noCam;

    private float rotateDisplacemnet;

    private float rotateOrigin;

    /// <summary>
    /// Degrees per step for the Rotate overloads that take a direction or a gap.
    /// </summary>
    public float rotDelt;

    

    

    

    private void OnEnable()
    {
        Reset();
    }

    

    private void OnDisable()
    {
        if(rotBtns != null)
            rotBtns.SetActive(false);
    }

    

    private void Update()
    {
        mousePos = Input.mousePosition;

        if (Input.GetMouseButtonDown(0))
        {
            preMousePos = mousePos;
            if (inputBoard != null)
            {
                cursor.position = Input.mousePosition;
                EventSystem.current.RaycastAll(cursor, objectsHit);
                if (objectsHit.Count > 0 && target != null)
                {
                    resetEular = target.transform.eulerAngles;
                    resetRot = target.transform.eulerAngles.y;
                }
            }
        }

        if (Input.GetMouseButton(0))
        {
            if (10f < Mathf.Abs(preMousePos.x - mousePos.x) && inputBoard != null)
            {
                cursor.position = Input.mousePosition;
                EventSystem.current.RaycastAll(cursor, objectsHit);
                if (objectsHit.Count > 0 && objectsHit[0].gameObject == inputBoard)
                {
                    drag = true;
                }
            }
        }
        else
        {
            if (drag)
            {
                rotateOrigin += rotateDisplacemnet;
                rotateDisplacemnet = 0f;
                if (target != null)
                {
                    resetEular = target.transform.eulerAngles;
                    resetRot = target.transform.eulerAngles.y;
                }
                drag = false;
            }
            preMousePos = mousePos;
        }

        if (drag)
        {
            delta = mousePos - preMousePos;
            rotateDisplacemnet = delta.x;
            // Example: a 40-pixel drag to the right from a yaw of 90 sets the yaw to 110.
            resetEular.y = resetRot + delta.x * 0.5f;
            if (target != null)
            {
                target.transform.eulerAngles = resetEular;
            }
        }
    }

    

    public void Rotate(bool right)
    {
        if (target == null)
        {
            return;
        }
        resetRot = target.transform.eulerAngles.y;
        // The new yaw starts from the world yaw but is written into the local angles, which keeps
        // the local x and z.
        resetEular = target.transform.localEulerAngles;
        if (right)
        {
            resetEular.y = resetRot + rotDelt;
        }
        else
        {
            resetEular.y = resetRot - rotDelt;
        }
        if (target != null)
        {
            target.transform.localEulerAngles = resetEular;
        }
        noCam = true;
        drag = true;
    }

    

    public void Rotate(float xgap)
    {
        resetEular = target.transform.eulerAngles;
        resetRot = target.transform.eulerAngles.y;
        float num;
        if (xgap * Debug < 0f)
        {
            // The gap becomes whole steps by truncation toward zero, and the result is capped at
            // 20 degrees in each direction. With rotDelt 5 and Debug 1: xgap 7 gives 3 steps, so
            // num is 15 and the yaw drops by 15. xgap 20 gives 50, capped to 20. xgap -1 gives 0
            // and no turn. xgap -20 caps to -20, so the yaw rises by 20.
            num = rotDelt * (int)(xgap * Debug / 2f);
            if (Mathf.Abs(num) > 20f)
            {
                num = -20f;
            }
            resetEular.y = resetRot - num;
        }
        else
        {
            num = rotDelt * (int)(xgap * Debug / 2f);
            if (Mathf.Abs(num) > 20f)
            {
                num = 20f;
            }
            resetEular.y = resetRot - num;
        }
        if (target != null)
        {
            target.transform.eulerAngles = resetEular;
        }
        noCam = true;
        drag = true;
    }

    

    public void Rotate(GameObject lookat)
    {
        if (target == null || lookat == null)
        {
            return;
        }
        Transform transform = target.transform.Find("Direction");
        if (transform == null)
        {
            return;
        }
        transform.LookAt(lookat.transform);
        // After LookAt, the Direction child's local yaw is the angle between the target's facing
        // and lookat. The target turns only when that angle exceeds 2 degrees, and it keeps just
        // its yaw so it stays upright.
        if (Mathf.Abs(transform.transform.localRotation.eulerAngles.y) > 2f)
        {
            target.transform.LookAt(lookat.transform);
            target.transform.localRotation = Quaternion.Euler(0f, target.transform.localRotation.eulerAngles.y, 0f);
            noCam = true;
            drag = true;
        }
    }

    public void RatateAngle(float angle)
    {
        resetEular = target.transform.eulerAngles;
        // Sets an absolute yaw rather than an offset, and keeps the current world x and z angles.
        resetEular.y = angle;
        if (target != null)
        {
            target.transform.localEulerAngles = resetEular;
        }
        noCam = true;
        drag = true;
    }

    

    public void Reset()
    {
        resetEular = Vector3.zero;
        mousePos = Vector3.zero;
        delta = Vector3.zero;
        rotateOrigin = 0f;
        rotateDisplacemnet = 0f;
        if(rotBtns != null)
            rotBtns.SetActive(true);
        noCam = false;
    }
}
