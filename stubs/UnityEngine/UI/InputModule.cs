// Stand-in for Unity's StandaloneInputModule, keys only (a TV remote or keyboard; there is no pointer device): the
// event system runs its module each frame; arrow keys send a move to the selected object (Selectable navigation picks
// the next one), Return sends submit (a button clicks), Escape sends cancel.
namespace UnityEngine.EventSystems
{
    public class StandaloneInputModule : BaseInputModule
    {
        public override void Process()
        {
            EventSystem es = eventSystem;
            if (es == null) return;
            GameObject sel = es.currentSelectedGameObject;
            if (sel == null) return;
            MoveDirection dir = MoveDirection.None;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) dir = MoveDirection.Left;
            else if (Input.GetKeyDown(KeyCode.RightArrow)) dir = MoveDirection.Right;
            else if (Input.GetKeyDown(KeyCode.UpArrow)) dir = MoveDirection.Up;
            else if (Input.GetKeyDown(KeyCode.DownArrow)) dir = MoveDirection.Down;
            if (dir != MoveDirection.None && es.sendNavigationEvents)
            {
                var axis = new AxisEventData(es) { moveDir = dir };
                axis.selectedObject = sel;
                ExecuteEvents.Execute(sel, axis, ExecuteEvents.moveHandler);
                if (axis.selectedObject != sel) es.SetSelectedGameObject(axis.selectedObject);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return)) ExecuteEvents.Execute(sel, new BaseEventData(es), ExecuteEvents.submitHandler);
            if (Input.GetKeyDown(KeyCode.Escape)) ExecuteEvents.Execute(sel, new BaseEventData(es), ExecuteEvents.cancelHandler);
        }
    }

    public partial class EventSystem
    {
        // Unity's EventSystem runs its input module every frame.
        protected virtual void Update()
        {
            if (current != this) return;
            BaseInputModule m = currentInputModule;
            if (m != null && m.ShouldActivateModule()) m.Process();
        }
    }
}
