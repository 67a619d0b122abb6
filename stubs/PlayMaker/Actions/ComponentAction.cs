// Stand-in for PlayMaker's HutongGames.PlayMaker.Actions.ComponentAction<T> and BaseAnimationAction: actions that cache a component of their target.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public abstract partial class ComponentAction<T> : FsmStateAction where T : Component
    {
        protected GameObject cachedGameObject;
        protected T cachedComponent;
        protected Transform cachedTransform;

        /// <summary>
        /// This stub exposes only the animation cast; PlayMaker's ComponentAction also offers typed
        /// casts such as rigidbody, renderer and camera.
        /// </summary>
        protected Animation animation => cachedComponent as Animation;

        protected bool UpdateCache(GameObject go)
        {
            if (go == null) return false;
            if (cachedComponent == null || cachedGameObject != go)
            {
                cachedComponent = go.GetComponent<T>();
                cachedGameObject = go;
                if (cachedComponent == null) Debug.LogWarning($"{Fsm?.GameObjectName} : {Fsm?.Name} : {State?.Name} : {Name} : Missing component: {typeof(T).FullName} on: {go.name}");
            }
            return cachedComponent != null;
        }
        protected bool UpdateCacheAndTransform(GameObject go)
        {
            if (!UpdateCache(go)) return false;
            cachedTransform = go.transform;
            return true;
        }
    }

    public abstract partial class BaseAnimationAction : ComponentAction<Animation> { }
}
