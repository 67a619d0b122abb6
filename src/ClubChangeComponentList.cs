/*
 * Two Inspector-held arrays, one of ClubChange components and one of club name strings.
 */
using UnityEngine;

public class ClubChangeComponentList : MonoBehaviour
{
    public ClubChange[] list;
}

public class ClubNameList : MonoBehaviour
{
    public string[] list;
}
