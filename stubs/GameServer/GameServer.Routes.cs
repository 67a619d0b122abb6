// Stand-in for the game's own servers: the routes the game calls and the in-memory state they keep (see GameServer.cs).
// Accounts are made by NewUserAdd (or on first use of a uid; NewUserAdd also puts the name at the Realtime Database's
// users/<uid>/name); points move by the game-point routes; credits, map licences and premium start empty and the
// billing routes refuse (402); GrantForTest / GrantPremiumForTest are the only ways to a paid state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Firebase.Database;
using Newtonsoft.Json;

public static partial class GameServer
{
    const string Golf = "golfserver.example";

    public sealed class Account
    {
        public string Uid, Email = "", Sex = "", Name = "", Level = "", ClubId = "", DeviceId = "", Phone = "";
        public string UserType = "Normal";
        public int Point, SGpoint, SGcredit, SGpremiumCredit, SGpremiumCreditRemainDays;
        public bool Premium;
        public string PremiumUntil = "", PremiumProduct = "";
        public readonly Dictionary<string, string> Licences = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<(string Uid, bool Student)> Friends = new List<(string, bool)>();
        public readonly List<string> Students = new List<string>();
        public readonly List<Swing> Swings = new List<Swing>();
        public string Wallet = "";
        public string OtpSecret = "";
        public float BestDistance;
    }

    public sealed class Swing
    {
        public string SaveTime, Club, Place;
        public float Speed, Distance, Face, Path, AddressX, ImpactX, Smash;
        public int Mode;
    }

    static readonly Dictionary<string, Account> s_Accounts = new Dictionary<string, Account>();
    static readonly Dictionary<string, string> s_Clubs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // club id -> uid

    static void ResetState()
    {
        s_Accounts.Clear();
        s_Clubs.Clear();
    }

    /// The account of uid as the server holds it (made on first use).
    public static Account AccountOf(string uid)
    {
        lock (s_Lock)
        {
            if (!s_Accounts.TryGetValue(uid, out Account a)) s_Accounts[uid] = a = new Account { Uid = uid };
            return a;
        }
    }

    /// Test only: a paid map licence (limit "yyyy-MM-ddTHH:mm:ss") or paid credits.
    public static void GrantForTest(string uid, string mapCode = null, string licenceLimit = null, int sgCredit = 0, int premiumCredit = 0)
    {
        lock (s_Lock)
        {
            Account a = AccountOf(uid);
            if (mapCode != null) a.Licences[mapCode] = licenceLimit ?? DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ss");
            a.SGcredit += sgCredit;
            a.SGpremiumCredit += premiumCredit;
        }
    }

    /// Test only: an active premium subscription until the given date.
    public static void GrantPremiumForTest(string uid, DateTime until, string product = "premium_month")
    {
        lock (s_Lock)
        {
            Account a = AccountOf(uid);
            a.Premium = true;
            a.PremiumUntil = until.ToString("yyyy-MM-ddTHH:mm:ss");
            a.PremiumProduct = product;
        }
    }

    static string J(object o) => JsonConvert.SerializeObject(o);
    static bool Int(string s, out int v) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    static float F(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    static Account Known(string uid) => s_Accounts.TryGetValue(uid ?? "", out Account a) ? a : null;
    static Account ByEmail(string email) => s_Accounts.Values.FirstOrDefault(x => !string.IsNullOrEmpty(email) && string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));

    static object PointInfo(Account a) => new { Point = a.Point, SGpoint = a.SGpoint, SGcredit = a.SGcredit, SGpremiumCredit = a.SGpremiumCredit, SGpremiumCreditRemainDays = a.SGpremiumCreditRemainDays };

    static void AddRoutes()
    {
        // ---- accounts ----
        On(Golf, "NewUserAdd", r =>
        {
            Account a = AccountOf(r.Seg(1));
            a.Email = r.Seg(2); a.Sex = r.Seg(3); a.Name = r.Seg(4); a.Level = r.Seg(5);
            a.ClubId = r.Seg(6); a.DeviceId = r.Seg(7); a.Phone = r.Seg(8);
            if (a.ClubId.Length > 0) s_Clubs[a.ClubId] = a.Uid;
            FirebaseDatabase.GetInstance("https://" + Rtdb + "/").GetReference("users/" + a.Uid + "/name").SetValueAsync(a.Name).Wait();   // where the game reads the nickname
            return Response.Text(a.Uid);
        });
        On(Golf, "NameCheck", r => Response.Text(s_Accounts.Values.Where(a => a.Name == r.Seg(1) && a.Name.Length > 0).Select(a => a.Name).FirstOrDefault() ?? ""));
        On(Golf, "PhoneCheck", r => Response.Text(s_Accounts.Values.Where(a => a.Phone == r.Seg(1) && a.Phone.Length > 0).Select(a => a.Uid).FirstOrDefault() ?? ""));
        On(Golf, "Login", r =>
        {
            Account a = s_Clubs.TryGetValue(r.Seg(1), out string uid) ? Known(uid) : null;
            return Response.Json(a == null ? "{}" : J(new { UserID = a.Uid, ClubID = r.Seg(1), Email = a.Email, Name = a.Name }));
        });
        On(Golf, "AddClubData", r =>
        {
            Account a = AccountOf(r.Seg(1));
            a.ClubId = r.Seg(2); a.DeviceId = r.Seg(3);
            s_Clubs[a.ClubId] = a.Uid;
            return Response.Text("OK");
        });
        On(Golf, "AddLoginData", r =>
        {
            Account a = ByEmail(r.Seg(1));
            if (a == null) return Response.Text("NotFound", 404);
            a.ClubId = r.Seg(2); a.DeviceId = r.Seg(3);
            s_Clubs[a.ClubId] = a.Uid;
            return Response.Text("OK");
        });
        On(Golf, "GetUserType", r => Response.Json(J(new { UserType = AccountOf(r.Seg(1)).UserType })));
        On(Golf, "SetCandi", r => { AccountOf(r.Seg(1)).UserType = "Candidate"; return Response.Text("OK"); });

        // ---- friends and coaching ----
        On(Golf, "FindFriend", r =>
        {
            Account me = AccountOf(r.Seg(1)), other = ByEmail(r.Seg(2));
            if (other == null || other == me) return Response.Text("NotFound");
            if (!me.Friends.Any(f => f.Uid == other.Uid)) me.Friends.Add((other.Uid, r.Seg(3) == "1"));
            return Response.Text("OK");
        });
        On(Golf, "AddStudent", r =>
        {
            Account me = AccountOf(r.Seg(1)), other = ByEmail(r.Seg(2));
            if (other == null || other == me) return Response.Text("NotFound");
            if (!me.Students.Contains(other.Uid)) me.Students.Add(other.Uid);
            return Response.Text("OK");
        });
        On(Golf, "SearchFriend", r => Response.Json(J(new
        {
            FriendList = AccountOf(r.Seg(1)).Friends.Select(f => Known(f.Uid)).Where(a => a != null)
                .Select(a => new { Email = a.Email, UserType = AccountOf(r.Seg(1)).Friends.First(f => f.Uid == a.Uid).Student ? "Student" : a.UserType, UserID = a.Uid, Name = a.Name }).ToArray()
        })));
        On(Golf, "GetCoachingList", r => Response.Json(J(new
        {
            CoachingList = AccountOf(r.Seg(1)).Students.Select(Known).Where(a => a != null).Select(a => new { Email = a.Email, UserID = a.Uid, Name = a.Name }).ToArray()
        })));

        // ---- rankings ----
        On(Golf, "GetDistanceRanking", r => Response.Json(J(new
        {
            Ranking = s_Accounts.Values.Where(a => a.BestDistance > 0).OrderByDescending(a => a.BestDistance)
                .Select(a => new { name = a.Name, value = (int)Math.Round(a.BestDistance) }).ToArray()
        })));
        On(Golf, "FindMyRanking", r =>
        {
            Account me = Known(r.Seg(1));
            if (me == null) return Response.Text("NotFound");
            int rank = 1 + s_Accounts.Values.Count(a => a.SGpoint > me.SGpoint);
            return Response.Json(J(new { rank = rank, sgpoint = me.SGpoint, name = me.Name }));
        });

        // ---- points (game points) ----
        On(Golf, "GamePointUp", r =>
        {
            if (!Int(r.Seg(3), out int n)) return Response.Text("bad amount", 400);
            Account a = AccountOf(r.Seg(1));
            a.Point += n;
            if (n > 0) a.SGpoint += n;
            return Response.Text(a.Point.ToString(CultureInfo.InvariantCulture));
        });
        On(Golf, "ApproachPointUp", r =>
        {
            if (!Int(r.Seg(3), out int n)) return Response.Text("bad amount", 400);
            Account a = AccountOf(r.Seg(1));
            a.Point += n;
            if (n > 0) a.SGpoint += n;
            return Response.Text(a.Point.ToString(CultureInfo.InvariantCulture));
        });
        On(Golf, "PointCheck", r =>
        {
            if (!Int(r.Seg(2), out int n) || n < 0) return Response.Text("bad amount", 400);
            Account a = AccountOf(r.Seg(1));
            if (a.Point < n) return Response.Text("NotEnough");
            a.Point -= n;
            return Response.Text(a.Point.ToString(CultureInfo.InvariantCulture));
        });
        On(Golf, "GetPointCredit", r => Response.Json(J(PointInfo(AccountOf(r.Seg(1))))));

        // ---- billing: credits, licences, premium (unpaid unless a test granted it) ----
        On(Golf, "CreditUp", r =>
        {
            if (!Int(r.Seg(2), out int n)) return Response.Text("bad amount", 400);
            Account a = AccountOf(r.Seg(1));
            if (n >= 0) return Response.Json(J(new { status = "refused", error = "payment required" }), 402);
            int cost = -n;
            if (a.SGcredit + a.SGpremiumCredit < cost) return Response.Json(J(new { status = "refused", error = "insufficient credit", a.SGcredit, a.SGpremiumCredit }), 402);
            int fromPremium = Math.Min(cost, a.SGpremiumCredit);
            a.SGpremiumCredit -= fromPremium;
            a.SGcredit -= cost - fromPremium;
            return Response.Json(J(PointInfo(a)));
        });
        On(Golf, "UpdateMapLicense", r =>
        {
            Account a = AccountOf(r.Seg(1));
            return Response.Json(J(new
            {
                status = "refused", ok = false, error = "payment required", cost = 1, charged = 0,
                pay = r.Query.TryGetValue("pay", out string p) ? p : "", SGcredit = a.SGcredit, SGpremiumCredit = a.SGpremiumCredit
            }), 402);
        });
        On(Golf, "GetMapLicense", r => Response.Json(J(new
        {
            MapLimitList = AccountOf(r.Seg(1)).Licences.Select(kv => new { fieldName = kv.Key, licenseLimit = kv.Value }).ToArray()
        })));
        On(Golf, "GetPremium", r =>
        {
            Account a = AccountOf(r.Seg(1));
            bool active = false;
            int days = 0;
            if (a.Premium && DateTime.TryParse(a.PremiumUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime until))
            {
                days = Math.Max(0, (int)Math.Ceiling((until - DateTime.UtcNow).TotalDays));
                active = until > DateTime.UtcNow;
            }
            return Response.Json(J(new
            {
                active = active, premiumUntil = a.PremiumUntil, remainDays = days,
                status = active ? "active" : (a.Premium ? "expired" : "none"), product = a.PremiumProduct
            }));
        });

        // ---- swings ----
        On("swing-api.example", "setSwingData3", r =>
        {
            Account a = AccountOf(r.Seg(1));
            var s = new Swing
            {
                SaveTime = r.Seg(2), Club = r.Seg(3), Speed = F(r.Seg(4)), Distance = F(r.Seg(5)), Face = F(r.Seg(6)), Path = F(r.Seg(7)),
                AddressX = F(r.Seg(8)), ImpactX = F(r.Seg(9)), Smash = F(r.Seg(10)), Mode = Int(r.Seg(11), out int m) ? m : 0,
                Place = r.Query.TryGetValue("place", out string place) ? place : null,
            };
            a.Swings.Add(s);
            if (s.Distance > a.BestDistance) a.BestDistance = s.Distance;
            return Response.Text("OK");
        });

        // ---- wallet ----
        On("token.wallet-api.example", "GetWalletAddress", r => Response.Json(J(AccountOf(r.Seg(1)).Wallet)));
        On("token.wallet-api.example", "InsertDappUsers", r =>
        {
            Account a = AccountOf(r.Seg(2));
            a.Wallet = r.Seg(1);
            if (r.Seg(3).Length > 0 && a.Name.Length == 0) a.Name = r.Seg(3);
            return Response.Text("DAppUser updated successfully");
        });

        AddRtdbRoutes();
        AddCalendarRoutes();

        // ---- outside look-ups the game makes ----
        On("www.google.com", "generate_204", r => Response.Status(204));   // the Date header is what the game reads
        // ip-api answers a loopback caller that the address is in a reserved range (no country); with GAME_SERVER_COUNTRY
        // (a two-letter code) the caller stands for an address in that country, and the answer carries it.
        On("ip-api.com", "json", r =>
        {
            string cc = Environment.GetEnvironmentVariable("GAME_SERVER_COUNTRY");
            if (string.IsNullOrEmpty(cc)) return Response.Json(J(new { status = "fail", message = "reserved range", query = "127.0.0.1" }));
            var region = new RegionInfo(cc.Trim());
            // The real ip-api.com success answer also carries region, city, postal code,
            // coordinates, time zone and network provider fields, and its query is the caller's
            // address; this stub sends only status, country, countryCode and a query that is
            // always the loopback address.
            return Response.Json(J(new { status = "success", country = region.EnglishName, countryCode = region.TwoLetterISORegionName, query = "127.0.0.1" }));
        });
    }
}
