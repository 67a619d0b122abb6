// Stand-in for GIS Terrain Loader (asset-store package): double vectors, the runtime preferences, the generator's
// origin event, the terrain container and the geographic conversions between latitude/longitude and the container's
// Unity space. Plain: the conversions are linear over the container's lat/lon box and its size; elevations come
// from the Unity terrains under the container, scaled between the container's minimum and maximum elevation.
using System;
using UnityEngine;

namespace GISTech.GISTerrainLoader
{
    public enum TerrainOriginMode { FromMesh, FromPrefs }
    public enum RealWorldElevation { Elevation, Altitude, EGM_2008 }
    public enum SetElevationMode { OnTheGround, RelativeToSeaLevel, AllRealWorld }

    [Serializable]
    public struct DVector2
    {
        public double x, y;
        public DVector2(double x, double y) { this.x = x; this.y = y; }
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    [Serializable]
    public struct DVector3
    {
        public double x, y, z;
        public DVector3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    // One instance per type: the first found in the scene, else a new one.
    public static class MonoSingleton<T> where T : MonoBehaviour
    {
        static T instance;

        public static T Get
        {
            get
            {
                if (instance == null) instance = UnityEngine.Object.FindObjectOfType<T>();
                if (instance == null) instance = new GameObject(typeof(T).Name).AddComponent<T>();
                return instance;
            }
        }
    }

    public class GISTerrainLoaderRuntimePrefs : MonoBehaviour
    {
        public TerrainOriginMode originMode = TerrainOriginMode.FromMesh;
    }

    // A loaded terrain: its lat/lon box (top-left and down-right corners, x = longitude, y = latitude), its size in
    // Unity units and the elevation range its heights span.
    public class TerrainContainerObject : MonoBehaviour
    {
        public DVector2 TLPoint_LatLon;
        public DVector2 DRPoint_LatLon;
        public Vector3 ContainerSize = new Vector3(1000f, 100f, 1000f);
        public Vector2 MinMaxElevation = new Vector2(0f, 100f);
        public string StoredHeightmap;

        public void GetStoredHeightmap(string name)
        {
            StoredHeightmap = name;
        }
    }

    public class RuntimeTerrainGenerator : MonoBehaviour
    {
        public delegate void TerrainOrigin(DVector2 origin, float minElevation, float maxElevation);
        public static event TerrainOrigin SendTerrainOrigin;

        public TerrainContainerObject GeneratedContainer;

        public void SetGeneratedTerrain(TerrainContainerObject container)
        {
            GeneratedContainer = container;
            SendTerrainOrigin?.Invoke(container.TLPoint_LatLon, container.MinMaxElevation.x, container.MinMaxElevation.y);
        }
    }

    public static class GeoRefConversion
    {
        public static DVector2 LocalOrigin;

        public static void SetLocalOrigin(DVector2 origin) => LocalOrigin = origin;

        public static DVector2 UnityWorldSpaceToLatLog(Vector3 position, TerrainContainerObject container)
        {
            Vector3 rel = position - container.transform.position;
            double lon = container.TLPoint_LatLon.x + rel.x / container.ContainerSize.x * (container.DRPoint_LatLon.x - container.TLPoint_LatLon.x);
            double lat = container.DRPoint_LatLon.y + rel.z / container.ContainerSize.z * (container.TLPoint_LatLon.y - container.DRPoint_LatLon.y);
            return new DVector2(lon, lat);
        }

        static Vector3 LatLonToUnity(TerrainContainerObject container, DVector2 latlon)
        {
            float x = (float)((latlon.x - container.TLPoint_LatLon.x) / (container.DRPoint_LatLon.x - container.TLPoint_LatLon.x) * container.ContainerSize.x);
            float z = (float)((latlon.y - container.DRPoint_LatLon.y) / (container.TLPoint_LatLon.y - container.DRPoint_LatLon.y) * container.ContainerSize.z);
            return container.transform.position + new Vector3(x, 0f, z);
        }

        static float ElevationToHeight(TerrainContainerObject container, float elevation)
        {
            float span = container.MinMaxElevation.y - container.MinMaxElevation.x;
            return span == 0f ? 0f : (elevation - container.MinMaxElevation.x) / span * container.ContainerSize.y;
        }

        // The Unity position of a lat/lon at an elevation: on the ground, or at the real elevation.
        public static Vector3 SetRealWorldPosition(TerrainContainerObject container, DVector2 latlon, float elevation, SetElevationMode mode, float scale)
        {
            Vector3 p = LatLonToUnity(container, latlon);
            float ground = GroundHeight(p);
            if (mode == SetElevationMode.OnTheGround) p.y = ground;
            else if (mode == SetElevationMode.RelativeToSeaLevel) p.y = container.transform.position.y + ElevationToHeight(container, elevation) * scale;
            else p.y = Mathf.Max(ground, container.transform.position.y + ElevationToHeight(container, elevation) * scale);
            return p;
        }

        static float GroundHeight(Vector3 p)
        {
            foreach (Terrain t in Terrain.activeTerrains)
            {
                if (t.terrainData == null) continue;
                Vector3 o = t.transform.position, s = t.terrainData.size;
                if (p.x >= o.x && p.x <= o.x + s.x && p.z >= o.z && p.z <= o.z + s.z)
                    return o.y + t.SampleHeight(p);
            }
            return 0f;
        }

        // The real elevation under a Unity position (from the terrain height, scaled to the elevation range).
        public static double GetRealWorldElevation(TerrainContainerObject container, Vector3 position, RealWorldElevation mode, float scale)
        {
            float h = GroundHeight(position) - container.transform.position.y;
            float span = container.MinMaxElevation.y - container.MinMaxElevation.x;
            return container.MinMaxElevation.x + h / container.ContainerSize.y * span / (scale == 0f ? 1f : scale);
        }

        public static double GetRealWorldElevation(TerrainContainerObject container, DVector2 latlon)
        {
            return GetRealWorldElevation(container, LatLonToUnity(container, latlon), RealWorldElevation.Elevation, 1f);
        }
    }
}
