/*
 * Component carrying a single public ShowElement flag, set per object.
 */
using UnityEngine;

public class Element : MonoBehaviour
{
    public bool ShowElement;
}
