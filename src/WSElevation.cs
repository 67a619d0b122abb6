/*
 * Links the player's Unity position to geographic coordinates and elevation on a generated
 * terrain. Start grabs the runtime prefs singleton, subscribes UpdateOrigin to the generator's
 * terrain-origin event, and in FromMesh mode finds a terrain container in the scene and hands it
 * to the generator. Each frame, G reads the player's lat/lon and elevation, and S moves the player
 * to LatLonPos. Conversions use the container field, which is set only on the FromMesh path when a
 * container exists.
 */
using System;
using GISTech.GISTerrainLoader;
using UnityEngine;

public class WSElevation : MonoBehaviour
{
    public GameObject Player;
    public GISTech.GISTerrainLoader.TerrainOriginMode OriginProjectionMode;

    public GISTech.GISTerrainLoader.RealWorldElevation ElevationMode = GISTech.GISTerrainLoader.RealWorldElevation.EGM_2008;
    [Space(10)]
    public GISTech.GISTerrainLoader.DVector2 LatLonPos = new GISTech.GISTerrainLoader.DVector2(2.72289517819244, 33.8634254169107);
    public GISTech.GISTerrainLoader.SetElevationMode elevationMode = GISTech.GISTerrainLoader.SetElevationMode.AllRealWorld;

    public float StartElevation = 1500;

    GISTerrainLoaderRuntimePrefs prefs;
    TerrainContainerObject container;

    void Start()
    {
        prefs = MonoSingleton<GISTerrainLoaderRuntimePrefs>.Get;
        // Keeps the conversion origin in step with each terrain origin the generator reports; the
        // min and max elevation it sends are dropped.
        RuntimeTerrainGenerator.SendTerrainOrigin += UpdateOrigin; 
            if (OriginProjectionMode== GISTech.GISTerrainLoader.TerrainOriginMode.FromMesh )
            {
                container= FindObjectOfType<TerrainContainerObject>();
                if (container)
                {
                    MonoSingleton<RuntimeTerrainGenerator>.Get.SetGeneratedTerrain(container);
                    container.GetStoredHeightmap("File_Data_Example"); 
                }
               
            } 
    }
    void UpdateOrigin(DVector2 origin ,float minelevation, float maxelevation)
    {
        GeoRefConversion.SetLocalOrigin(origin);
    }
     
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.G))
        {
            GetObjectLatLonElevation();
        }

        if (Input.GetKeyDown(KeyCode.S))
        {
            Player.transform.position = GeoRefConversion.SetRealWorldPosition(container, LatLonPos , StartElevation, elevationMode, 1); 
        }

    }

    public DVector3 GetObjectLatLonElevation()
    { 
        DVector2 LatLon = GeoRefConversion.UnityWorldSpaceToLatLog(Player.transform.position,container);
       
       double elevation=  GeoRefConversion.GetRealWorldElevation(container, Player.transform.position, ElevationMode, 1);
        // Elevation is rounded to two decimals, so 1234.567 becomes 1234.57.
        return new DVector3(LatLon.x, LatLon.y, Math.Round(GeoRefConversion.GetRealWorldElevation(container, LatLon), 2));
    }
}
