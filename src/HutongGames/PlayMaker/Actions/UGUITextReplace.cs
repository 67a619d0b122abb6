/*
 * Performs a find-and-replace on a uGUI Text's current content, once on enter or on every frame
 * when everyFrame is set.
 */
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.String)]
    [Tooltip("UGUIText replace direct.")]
    public class UGUITextReplace : FsmStateAction
    {
        [Tooltip("Target UI. this text will be changed.")]
        public Text text;

        public FsmString replace;
        public FsmString with;

        [Tooltip("Repeat every frame. This is useful if the variables are changing.")]
        public bool everyFrame;

        #region Methods

        public override void Reset()
        {
            text = null;
            replace = "";
            with = "";
            everyFrame = false;
        }

        public override void OnEnter()
        {
            Replace();

            if (!everyFrame)
            {
                Finish();
            }
        }

        public override void OnUpdate()
        {
            Replace();
        }

        void Replace()
        {
            // Works on the already replaced text, so each frame builds on the last: replacing "a"
            // with "aa" doubles every a on each frame. string.Replace throws on an empty search
            // string, so replace must be non-empty.
            text.text = text.text.Replace(replace.Value, with.Value);
        }

        #endregion
    }
}
