/*
 * Stores the platform newline string from Environment.NewLine ("\r\n" on Windows, "\n" on
 * Unix-like systems) into a string variable when the state is entered, then finishes at once.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.String)]
	[Tooltip("Gets the newline character, prevents having to copy paste from text editor. Use it in StringSplit action for example")]
	public class GetNewLineCharacter : FsmStateAction
	{
		[RequiredField]
		[UIHint(UIHint.Variable)]
		[Tooltip("The newline string.")]
		public FsmString newLine;

		public override void Reset()
		{
			newLine = null;
		}

		public override void OnEnter()
		{
			newLine.Value = System.Environment.NewLine;
			Finish();
		}
	}
}
