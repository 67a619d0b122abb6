/*
 * Joins the strings of an FSM array with a separator into one string variable, in a single frame.
 */
using System;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.String)]
    [Tooltip("Join an array of strings into a single string.")]
    public class StringJoin : FsmStateAction
    {
        [UIHint(UIHint.Variable)]
        [ArrayEditor(VariableType.String)]
        [Tooltip("Array of string to join into a single string.")]
        public FsmArray stringArray;

        [Tooltip("Separator to add between each string.")]
        public FsmString separator;

        [UIHint(UIHint.Variable)]
        [Tooltip("Store the joined string in string variable.")]
        public FsmString storeResult;

        public override void OnEnter()
        {
            // If either the array or the result is set to None, the result is left untouched. With
            // items a, b, c and separator "," the result is "a,b,c".
            if (!stringArray.IsNone && !storeResult.IsNone)
            {
                storeResult.Value = string.Join(separator.Value, stringArray.stringValues);
            }

            Finish();
        }
    }
}
