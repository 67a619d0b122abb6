// Stand-in for the swing calendar service (calendar.example): per-day summaries of the swings the game stored with
// swing-api.example/setSwingData3. Calendar3/<uid>/<yyyy-MM-dd>/<days> covers every club, Calendar4/.../<club> and
// Calendar6/.../<club> one club (Calendar6 adds TotalSwingCount); the days run from <days> before the date to the date,
// oldest first, only days with swings. A day holds the averages of speed, distance, face, path, address and impact
// club X, the swing count, and Accuracy: the percentage of straight swings (path within ±3°, face within ±1.6°, the
// game's own straight bucket).
using System;
using System.Globalization;
using System.Linq;

public static partial class GameServer
{
    const string CalendarHost = "calendar.example";

    static void AddCalendarRoutes()
    {
        On(CalendarHost, "Calendar3", r => Calendar(r, null, false));
        On(CalendarHost, "Calendar4", r => Calendar(r, r.Seg(4), false));
        On(CalendarHost, "Calendar6", r => Calendar(r, r.Seg(4), true));
    }

    static Response Calendar(Request r, string club, bool withTotal)
    {
        if (!DateTime.TryParseExact(r.Seg(2), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end)
            || !Int(r.Seg(3), out int days) || days < 0)
            return Response.Text("bad request", 400);
        Account a = Known(r.Seg(1));
        string from = end.AddDays(-days).ToString("yyyy-MM-dd"), to = r.Seg(2);
        var swings = (a == null ? Enumerable.Empty<Swing>() : a.Swings)
            .Where(s => s.SaveTime != null && s.SaveTime.Length >= 10)
            .Where(s => club == null || s.Club == club)
            .Where(s => string.CompareOrdinal(s.SaveTime.Substring(0, 10), from) >= 0 && string.CompareOrdinal(s.SaveTime.Substring(0, 10), to) <= 0)
            .ToList();
        var cal = swings.GroupBy(s => s.SaveTime.Substring(0, 10)).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new
        {
            Date = g.Key,
            Data = new
            {
                GameClub = club ?? "all",
                Speed = g.Average(s => s.Speed),
                Distance = g.Average(s => s.Distance),
                Accuracy = 100f * g.Count(s => Math.Abs(s.Path) <= 3f && Math.Abs(s.Face) <= 1.6f) / g.Count(),
                Face = g.Average(s => s.Face),
                Path = g.Average(s => s.Path),
                Address = g.Average(s => s.AddressX),
                Impact = g.Average(s => s.ImpactX),
                SwingCount = g.Count(),
            }
        }).ToArray();
        if (withTotal) return Response.Json(J(new { ID = r.Seg(1), Calendar = cal, TotalSwingCount = swings.Count }));
        return Response.Json(J(new { ID = r.Seg(1), Calendar = cal }));
    }
}
