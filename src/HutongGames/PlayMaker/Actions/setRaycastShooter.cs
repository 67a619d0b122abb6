/*
 * Positions RaycastShooter when the state is entered. When GISFlag is true, it finds the first
 * child of the current hole named with HoleMesh, then that object's first child named with Green.
 * It raises the shooter to 10 units above that green's renderer bounds centre, keeping its x and
 * z. When the flag is false, the shooter is reset to its parent's origin instead.
 */
using System;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Terrain")]
	public class setRaycastShooter : FsmStateAction
	{
		public override void OnEnter()
		{
			this.currentHole_ = this.CurrentHole.Value;

			if (this.GISFlag.Value) 
			{
				for (int i = 0; i < currentHole_.transform.childCount; i++)
				{
					if (currentHole_.transform.GetChild(i).name.Contains("HoleMesh"))
					{

						this.holeMesh_ = currentHole_.transform.GetChild(i);
						for (int j = 0; j < holeMesh_.childCount; j++)
						{
							if (holeMesh_.GetChild(j).name.Contains("Green"))
							{
								// A green with no children is measured by its own renderer.
								// Otherwise the renderer of its first child is used.
								if (holeMesh_.GetChild(j).childCount == 0)
								{
									this.RaycastShooter.Value.transform.position = new Vector3(this.RaycastShooter.Value.transform.position.x, holeMesh_.GetChild(j).GetComponent<Renderer>().bounds.center.y + 10, this.RaycastShooter.Value.transform.position.z);
								}
								else
								{
									this.RaycastShooter.Value.transform.position = new Vector3(this.RaycastShooter.Value.transform.position.x, holeMesh_.GetChild(j).GetChild(0).GetComponent<Renderer>().bounds.center.y + 10, this.RaycastShooter.Value.transform.position.z);

								}
								// Only the first matching green is used.
								break;
							}
						}
						// Only the first matching HoleMesh is searched. With no match, the shooter
						// is left where it was.
						break;
					}
				}
			}
			else
			{
				this.RaycastShooter.Value.transform.localPosition = Vector3.zero;

			}
			base.Finish();
		}

		public FsmBool GISFlag;

		public FsmGameObject RaycastShooter;

		public FsmGameObject CurrentHole;

		private GameObject currentHole_;
		private Transform holeMesh_;
	}
}
