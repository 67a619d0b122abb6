/*
 * Forwards pointer press and release on this UI object to whatever callbacks other code has
 * assigned, and ignores events when none is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;

public class ClickShotMeterPress : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    internal Action<PointerEventData> onDown, onUp;

    public void OnPointerDown(PointerEventData e) { if (onDown != null) onDown(e); }

    public void OnPointerUp(PointerEventData e) { if (onUp != null) onUp(e); }
}
