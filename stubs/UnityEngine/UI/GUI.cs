// Stand-in for Unity's immediate-mode GUI class (UnityEngine.GUI): nothing is drawn here, so it
// only exists as the type that the game's debug fields name.
namespace UnityEngine
{
    public class GUI
    {
    }
}
