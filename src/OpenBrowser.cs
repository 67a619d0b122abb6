/*
 * Opens the URL field with the system's default handler when Do is called.
 */
using UnityEngine;

public class OpenBrowser : MonoBehaviour
{
    public string URL;

    public void Do()
    {
        Application.OpenURL(URL);
    }
}
