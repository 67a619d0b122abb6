/*
 * Looks up a terrain layer name for a point through DragTable.GetMainTexture and stores it in the
 * string variable. It also caches the active terrain, its data and its position, then finishes at
 * once.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Terrain")]
	public class TerrainPoint : FsmStateAction
	{
		public override void OnEnter()
		{
			this.terrainLayer.Value = "";
			this.terrain = Terrain.activeTerrain;
			this.terrainData = this.terrain.terrainData;
			this.terrainPos = this.terrain.transform.position;
			this.terrainLayer.Value = DragTable.GetMainTexture(this.terrainPoint.Value);
			base.Finish();
		}

		[RequiredField]
		public FsmVector3 terrainPoint;

		public FsmString terrainLayer;

		private Terrain terrain;

		private TerrainData terrainData;

		private Vector3 terrainPos;
	}
}
