using UnityEngine;
using TalvaTo;
using UnityEngine.Networking;

/// <summary>
/// Both Unity callbacks are empty, so attaching this does nothing.
/// </summary>
public class Debug_SaveSwingtoJson : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
}
