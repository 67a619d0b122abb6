using GISTech.GISTerrainLoader;
using System.IO;
using UnityEngine;

public class LoadShapeFileData : MonoBehaviour
{
    /// <summary>
    /// Start does nothing unless a file exists at this exact path.
    /// </summary>
    string ShapeFilePath = @"E:\Terrains\Zip\Example_Terrain_SHP_VectorData\Example_Terrain_SHP_VectorData\Cuenca_VectorData\SHP Vector data\Areas\Areas.shp";
    
    void Start()
    {
      
        if (File.Exists(ShapeFilePath))
        {
            // The as cast gives null instead of throwing when the loaded object is not a
            // GISTerrainLoaderShpFile; the result is split into points, lines and polygons.
            GISTerrainLoaderGeoVectorData ShapeFileData = new GISTerrainLoaderShapeFileLoader(GISTerrainLoaderShapeReader.LoadFiles(ShapeFilePath) as GISTerrainLoaderShpFile).GetGeoShapeFileData();

            #region Output needed to be modified by user to get specific values
            // point reading output
            if (ShapeFileData.GeoPoints.Count > 0)
            {
                // The loop bodies are left empty, so values read here go nowhere until code is
                // added.
                foreach (GISTerrainLoaderPointGeoData PointGeoData in ShapeFileData.GeoPoints)
                {
                    //PointGeoData.ShapeID  ...this will give you the point ID
                    //PointGeoData.GeoPoints ...this will give you a long / lat value 
                    //PointGeoData.DataBase ...this will give you the database name and value of the required file 
                }
            }
            // line reading output 
            if (ShapeFileData.GeoLines.Count > 0)
            {
                // Each line is read in two passes: first its coordinates in order, then its
                // attribute pairs.
                foreach (GISTerrainLoaderLinesGeoData LineGeoData in ShapeFileData.GeoLines)
                {
                    // LineGeoData.ShapeID ...this will give you the line ID
                   
                    foreach (DVector2 GeoPointData in LineGeoData.GeoPoints)
                    {
                       // GeoPointData.x  ... this will give you longtitude value 
                       // GeoPointData.y  ... this will give you lat value 
                    }
                    // Attribute pairs belong to the current line only.
                    foreach (var DatasetValue in LineGeoData.DataBase)
                    {
                        //DatasetValue.Key ... this will give you a database Key
                        //DatasetValue.Value ... this will give you the db key value
                    }
                }
            }

            // Polygon Reading Output
            if (ShapeFileData.GeoPolygons.Count > 0)
            {
                // Polygons are read the same way as lines: coordinates first, then attribute
                // pairs.
                foreach (GISTerrainLoaderPolygonGeoData PolygonGeoData in ShapeFileData.GeoPolygons)
                {
                    // PolygonGeoData.ShapeID ...this will give you the Shape ID
                    foreach (DVector2 GeoPointData in PolygonGeoData.GeoPoints)
                    {
                        // GeoPointData.x  ... this will give you longtitude value 
                        // GeoPointData.y  ... this will give you lat value 
                    }
                    foreach (var DatasetValue in PolygonGeoData.DataBase)
                    {
                        //DatasetValue.Key ... this will give you a database Key
                        //DatasetValue.Value ... this will give you the db key value
                    }
                }
            }
            #endregion


        }



    } 
     
}
