/*
 * Writes one hole's score into a scorecard row and refreshes the row's total, as a PlayMaker
 * action that finishes in the frame it is entered. HoleNumber picks a child cell of the row, which
 * gets Score as text; cells 0 through that index are then summed into the total's Text. Every run,
 * including skipped ones, is traced through ScoreTrace.Log.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using UnityEngine.UI;


namespace HutongGames.PlayMaker.Actions{

    [ActionCategory("Terrrain")]

    public class HoleBoardUpdate : FsmStateAction
    {

        //Global variables required for HoleBoardUpdate

        public FsmInt HoleNumber;
        public FsmInt Score;
        public FsmGameObject PlayerHoleTransform;
        public FsmGameObject TotalScoreTransform;
        Transform currentHole;

        public override void OnEnter()
        {
			// Diagnostic trace of every score-board write (native scorecard path).
			// Shows the game param, the exact Text cell written, every hole cell,
			// and the total — so multi-hole/wrong-cell problems are attributable.
			int sum = 0;
			Transform board = PlayerHoleTransform.Value != null ? PlayerHoleTransform.Value.transform : null;
			if (board == null)
			{
				ScoreTrace.Log("[HBU] SKIP: PlayerHoleTransform is null (hole=" + HoleNumber.Value + " score=" + Score.Value + ")");
				Finish();
				return;
			}
			int idx = HoleNumber.Value;
			// Out-of-range indices skip the write; with 18 cells, 17 writes the last cell and 18
			// is rejected.
			if (idx < 0 || idx >= board.childCount)
			{
				ScoreTrace.Log("[HBU] SKIP: hole index " + idx + " out of range (childCount=" + board.childCount + ", score=" + Score.Value + ")");
				Finish();
				return;
			}
			currentHole = board.GetChild(idx);
			Text cell = currentHole.GetComponent<Text>();
			// A "?" in the log marks a cell without a Text component.
			string oldText = cell != null ? cell.text : "?";
			if (cell != null)
			{
				cell.text = Score.Value.ToString();
			}

			// Runs even when the cell has no Text, so the cell still becomes visible.
			currentHole.gameObject.SetActive(true);

			// Scan every cell up to the written one (plus total) for unexpected values.
			System.Text.StringBuilder cells = new System.Text.StringBuilder();
			for (int i = 0; i <= idx && i < board.childCount; i++)
			{
				Text t = board.GetChild(i).GetComponent<Text>();
				string s = t != null ? t.text : "";
				int v;
				// Non-numeric text adds nothing; cells "4", "x", "5" with idx 2 give total 9 and a
				// warning for cell1.
				if (int.TryParse(s, out v)) { sum += v; }
				else { cells.Append("[cell").Append(i).Append("='").Append(s).Append("' NOT numeric] "); }
			}
			if (TotalScoreTransform.Value != null)
			{
				Text total = TotalScoreTransform.Value.GetComponent<Text>();
				if (total != null) total.text = sum.ToString();
			}
			// The column is one-based, so hole 0 logs as col1.
			ScoreTrace.Log("[HBU] native write: hole=" + idx + " (col" + (idx + 1) + ") score=" + Score.Value
				+ " cell '" + oldText + "' -> '" + Score.Value + "' total=" + sum
				+ " board=" + FullPath(board)
				+ (cells.Length > 0 ? "  WARN " + cells : ""));
			Finish();
        }

		/// <summary>
		/// Builds a slash-joined path from the root down, such as Canvas/Card/Row.
		/// </summary>
		private static string FullPath(Transform t)
		{
			string p = t.name;
			for (Transform parent = t.parent; parent != null; parent = parent.parent)
				p = parent.name + "/" + p;
			return p;
		}
    }
}
