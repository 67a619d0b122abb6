/*
 * Turns the target about its vertical axis while the pointer drags horizontally across the
 * inputBoard UI element. Update works as a small state machine. A press snapshots the target's
 * rotation. A held button that has moved more than 10 pixels, with inputBoard topmost under the
 * pointer, starts drag. A release commits the turn and snapshots the rotation again. Reset runs on
 * every enable and clears the cached vectors.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class DragCamera : MonoBehaviour
{
    private Vector3     preMousePos = Vector3.zero;
    private Vector3     mousePos    = Vector3.zero;
    private Vector3     delta       = Vector3.zero;
    private Vector3     resetEular  = Vector3.zero;

    private PointerEventData    cursor      = new PointerEventData(EventSystem.current);
    private List<RaycastResult> objectsHit  = new List<RaycastResult>();

    public GameObject inputBoard;
    public GameObject target;

    private float resetRot;
    private float rotateOrigin;
    private float rotateDisplacemnet;
    public bool drag;

    private void OnEnable()
    {
        Reset();
    }

    private void Update()
    {
        mousePos = Input.mousePosition;
        
        if(Input.GetMouseButtonDown(0)) 
        { 
            preMousePos = mousePos;
            if (inputBoard != null)
            {
                cursor.position = Input.mousePosition;
                EventSystem.current.RaycastAll(cursor, objectsHit);
                if (objectsHit.Count > 0)
                {
                    if (target != null)
                    {
                        resetEular = target.transform.eulerAngles;
                        resetRot = target.transform.eulerAngles.y;
                    }
                }
            }
        }
        if(Input.GetMouseButton(0))
        {
            if ((10 < Mathf.Abs(preMousePos.x - mousePos.x)) && inputBoard != null)
            {
                cursor.position = Input.mousePosition;
                EventSystem.current.RaycastAll(cursor, objectsHit);
                if (objectsHit.Count > 0)
                {
                    if (objectsHit[0].gameObject == inputBoard)
                    {
                        drag = true;
                    }
                }
            }
        }
        else
        {
            if(drag)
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
            // While the button is up, preMousePos follows the pointer, so every drag is measured
            // from the press point.
            preMousePos = mousePos;
        }

        if(drag)
        {
            delta = mousePos - preMousePos;
            rotateDisplacemnet = delta.x;

            // One pixel of horizontal travel equals one degree of yaw from the press point: a
            // target at 30 degrees dragged 50 pixels right turns to 80. Because drag starts only
            // past 10 pixels, the first dragged frame already turns it by more than 10 degrees.
            resetEular.y = resetRot + delta.x;
            if (target != null)
            {
                target.transform.eulerAngles = resetEular;
            }
        }
    }

    public void Reset()
    {
        resetEular = Vector3.zero;
        mousePos = Vector3.zero;
        delta = Vector3.zero;
        rotateOrigin = 0f;
        rotateDisplacemnet = 0f;
    }
}
