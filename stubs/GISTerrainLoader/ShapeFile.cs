// Stand-in for GIS Terrain Loader's shape-file reader: reads an ESRI shape file (.shp: points, polylines, polygons)
// and its attribute table (.dbf beside it), and sorts the shapes into points, lines and polygons with their
// attributes. Own small reader, written from the published file layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GISTech.GISTerrainLoader
{
    public class GISTerrainLoaderShapeFile
    {
        public string FilePath;
    }

    public class GISTerrainLoaderShpRecord
    {
        public int ShapeID;
        public int ShapeType;                 // 1 point, 3 polyline, 5 polygon (and their Z/M forms)
        public List<List<DVector2>> Parts = new List<List<DVector2>>();
        public List<KeyValuePair<string, string>> DataBase = new List<KeyValuePair<string, string>>();
    }

    public class GISTerrainLoaderShpFile : GISTerrainLoaderShapeFile
    {
        public List<GISTerrainLoaderShpRecord> Records = new List<GISTerrainLoaderShpRecord>();
    }

    public static class GISTerrainLoaderShapeReader
    {
        public static GISTerrainLoaderShapeFile LoadFiles(string shpPath)
        {
            var file = new GISTerrainLoaderShpFile { FilePath = shpPath };
            byte[] b = File.ReadAllBytes(shpPath);
            int pos = 100;                                 // main header
            while (pos + 8 <= b.Length)
            {
                int number = BigInt(b, pos);
                int words = BigInt(b, pos + 4);            // content length in 16-bit words
                int start = pos + 8;
                int end = start + words * 2;
                if (end > b.Length) break;
                var rec = new GISTerrainLoaderShpRecord { ShapeID = number, ShapeType = BitConverter.ToInt32(b, start) };
                int kind = rec.ShapeType % 10;
                if (kind == 1)
                {
                    rec.Parts.Add(new List<DVector2> { new DVector2(BitConverter.ToDouble(b, start + 4), BitConverter.ToDouble(b, start + 12)) });
                }
                else if (kind == 3 || kind == 5)
                {
                    int numParts = BitConverter.ToInt32(b, start + 36);
                    int numPoints = BitConverter.ToInt32(b, start + 40);
                    int partsAt = start + 44;
                    int pointsAt = partsAt + numParts * 4;
                    for (int p = 0; p < numParts; p++)
                    {
                        int from = BitConverter.ToInt32(b, partsAt + p * 4);
                        int to = p + 1 < numParts ? BitConverter.ToInt32(b, partsAt + (p + 1) * 4) : numPoints;
                        var pts = new List<DVector2>();
                        for (int i = from; i < to; i++)
                            pts.Add(new DVector2(BitConverter.ToDouble(b, pointsAt + i * 16), BitConverter.ToDouble(b, pointsAt + i * 16 + 8)));
                        rec.Parts.Add(pts);
                    }
                }
                file.Records.Add(rec);
                pos = end;
            }
            string dbf = Path.ChangeExtension(shpPath, ".dbf");
            if (File.Exists(dbf)) ReadDbf(dbf, file.Records);
            return file;
        }

        static int BigInt(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        static void ReadDbf(string path, List<GISTerrainLoaderShpRecord> records)
        {
            byte[] b = File.ReadAllBytes(path);
            int count = BitConverter.ToInt32(b, 4);
            int headerLen = BitConverter.ToInt16(b, 8);
            int recordLen = BitConverter.ToInt16(b, 10);
            var names = new List<string>();
            var lengths = new List<int>();
            for (int at = 32; at + 32 <= headerLen && b[at] != 0x0D; at += 32)
            {
                names.Add(Encoding.ASCII.GetString(b, at, 11).TrimEnd('\0', ' '));
                lengths.Add(b[at + 16]);
            }
            for (int r = 0; r < count && r < records.Count; r++)
            {
                int at = headerLen + r * recordLen + 1;    // deletion flag first
                for (int f = 0; f < names.Count; f++)
                {
                    records[r].DataBase.Add(new KeyValuePair<string, string>(names[f], Encoding.UTF8.GetString(b, at, lengths[f]).Trim()));
                    at += lengths[f];
                }
            }
        }
    }

    public class GISTerrainLoaderPointGeoData
    {
        public int ShapeID;
        public DVector2 GeoPoint;
        public List<KeyValuePair<string, string>> DataBase = new List<KeyValuePair<string, string>>();
    }

    public class GISTerrainLoaderLinesGeoData
    {
        public int ShapeID;
        public List<DVector2> GeoPoints = new List<DVector2>();
        public List<KeyValuePair<string, string>> DataBase = new List<KeyValuePair<string, string>>();
    }

    public class GISTerrainLoaderPolygonGeoData
    {
        public int ShapeID;
        public List<DVector2> GeoPoints = new List<DVector2>();
        public List<KeyValuePair<string, string>> DataBase = new List<KeyValuePair<string, string>>();
    }

    public class GISTerrainLoaderGeoVectorData
    {
        public List<GISTerrainLoaderPointGeoData> GeoPoints = new List<GISTerrainLoaderPointGeoData>();
        public List<GISTerrainLoaderLinesGeoData> GeoLines = new List<GISTerrainLoaderLinesGeoData>();
        public List<GISTerrainLoaderPolygonGeoData> GeoPolygons = new List<GISTerrainLoaderPolygonGeoData>();
    }

    public class GISTerrainLoaderShapeFileLoader
    {
        readonly GISTerrainLoaderShpFile file;

        public GISTerrainLoaderShapeFileLoader(GISTerrainLoaderShpFile file) { this.file = file; }

        // Points give one entry per record; each part of a polyline or polygon is one line or polygon.
        public GISTerrainLoaderGeoVectorData GetGeoShapeFileData()
        {
            var data = new GISTerrainLoaderGeoVectorData();
            if (file == null) return data;
            foreach (var r in file.Records)
            {
                int kind = r.ShapeType % 10;
                foreach (var part in r.Parts)
                {
                    if (kind == 1 && part.Count > 0)
                        data.GeoPoints.Add(new GISTerrainLoaderPointGeoData { ShapeID = r.ShapeID, GeoPoint = part[0], DataBase = r.DataBase });
                    else if (kind == 3)
                        data.GeoLines.Add(new GISTerrainLoaderLinesGeoData { ShapeID = r.ShapeID, GeoPoints = part, DataBase = r.DataBase });
                    else if (kind == 5)
                        data.GeoPolygons.Add(new GISTerrainLoaderPolygonGeoData { ShapeID = r.ShapeID, GeoPoints = part, DataBase = r.DataBase });
                }
            }
            return data;
        }
    }
}
