// Stand-in for the Realtime Database's REST reads (https://golf-db.example/<path>.json): the game reads a few nodes
// (users/<uid>/name, version/windows) over plain HTTP from the database its Firebase app names. Answers GET with the
// JSON of that node in the Firebase stand-in's in-memory tree for the same URL, or the literal null when it is missing.
using System.Linq;
using Firebase.Database;
using Newtonsoft.Json;

public static partial class GameServer
{
    const string Rtdb = "golf-db.example";

    static void AddRtdbRoutes()
    {
        On(Rtdb, null, r =>
        {
            if (r.Segments.Length == 0 || !r.Segments[r.Segments.Length - 1].EndsWith(".json")) return Response.Text("not found", 404);
            string[] path = r.Segments.ToArray();
            string last = path[path.Length - 1];
            path[path.Length - 1] = last.Substring(0, last.Length - 5);
            if (path.Length == 1 && path[0].Length == 0) path = new string[0];
            FirebaseDatabase db = FirebaseDatabase.GetInstance("https://" + Rtdb + "/");
            string body;
            lock (db.m_Lock) body = db.Read(path)?.ToString(Formatting.None) ?? "null";
            return Response.Json(body);
        });
    }
}
