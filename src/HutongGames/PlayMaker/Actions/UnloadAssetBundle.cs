/*
 * Unloads every loaded asset bundle and, because true is passed, also destroys the objects loaded
 * from them. Then it finishes.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    public class UnloadAssetBundle : FsmStateAction
    {
        public override void OnEnter()
        {
            AssetBundle.UnloadAllAssetBundles(true);
            base.Finish();
        }
    }
}
