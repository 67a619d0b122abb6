/*
 * Reloads the swing curve by passing it the text of its own swingString.
 */
using UnityEngine;

namespace TalvaTo
{
public class LoadFile : MonoBehaviour
{
    public SwingCurve swingcurve;

    public void Load()
    {
        swingcurve.LoadJson(swingcurve.swingString.text);
    }
}
}
