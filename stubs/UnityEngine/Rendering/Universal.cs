// Stand-in for the parts of Unity's render pipeline packages the game touches: UnityEngine.Rendering (Volume,
// VolumeProfile, VolumeComponent, LensFlareComponentSRP), UnityEngine.Rendering.Universal (UniversalAdditionalCameraData,
// CameraRenderType, AntialiasingMode, Bloom, the GetUniversalAdditionalCameraData extension) and ReflectionProbe.
// They keep their values; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class ReflectionProbe : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public int importance { get; set; } = 1;
    }
}

namespace UnityEngine.Rendering
{
    public partial class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public sealed partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
        /// <summary>
        /// The overrides argument is ignored in this stub; URP's Add sets every parameter of the
        /// new component to that override state.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.OfType<T>().Any()) throw new InvalidOperationException("Component already exists in the volume");
            T c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
        public bool Has<T>() where T : VolumeComponent => components.OfType<T>().Any();
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }

    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public float blendDistance;
        public VolumeProfile sharedProfile;
        VolumeProfile m_Instance;
        // Reading profile gives this volume its own copy of the shared profile, as in Unity.
        public VolumeProfile profile
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null) m_Instance.components.AddRange(sharedProfile.components.Select(c => Object.Instantiate(c)));
                }
                return m_Instance;
            }
            set => m_Instance = value;
        }
        public bool HasInstantiatedProfile() => m_Instance != null;
    }

    public sealed partial class LensFlareComponentSRP : MonoBehaviour
    {
        public float intensity = 1f;
        public float scale = 1f;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public sealed partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool renderShadows { get; set; } = true;
        /// <summary>
        /// This is always the same list here, whatever the renderType; URP gives null, with a
        /// warning, for an Overlay camera.
        /// </summary>
        public List<Camera> cameraStack { get; } = new List<Camera>();
    }

    public static class CameraExtensions
    {
        // Adds the data component when the camera has none, as URP does.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            if (!camera.gameObject.TryGetComponent(out UniversalAdditionalCameraData data)) data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }

    public sealed partial class Bloom : VolumeComponent
    {
        /// <summary>
        /// These are plain floats in this stub; in URP they are volume parameters, each with a
        /// value and an override flag.
        /// </summary>
        public float threshold = 0.9f;
        public float intensity;
        public float scatter = 0.7f;
    }
}
