/*
 * Each frame, moves this object to the scroll content's world position.
 */
using UnityEngine;

public class LobbyList : MonoBehaviour
{
    public GameObject scrollContent;
    void Update()
    {
        this.gameObject.transform.position = scrollContent.transform.position;
    }
}
