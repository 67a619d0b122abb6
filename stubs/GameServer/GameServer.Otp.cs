// Stand-in for the game's sign-in helper service (api.example): a phone's TOTP registration (RFC 6238: SHA-1, 30 s,
// 6 digits), checked codes answered with a Firebase custom token (the Auth stand-in's unsigned JWT) for the account
// of that phone. Accounts are the game server's (NewUserAdd stores the phone); kept in memory with the other routes.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

public static partial class GameServer
{
    const string Api = "api.example";
    const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    static Account ByPhone(string phone) => s_Accounts.Values.FirstOrDefault(a => a.Phone.Length > 0 && a.Phone == phone);

    static string ToBase32(byte[] b)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte x in b)
        {
            buffer = (buffer << 8) | x; bits += 8;
            while (bits >= 5) { sb.Append(Base32[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(Base32[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    static byte[] FromBase32(string s)
    {
        var bytes = new System.Collections.Generic.List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in s.TrimEnd('=').ToUpperInvariant())
        {
            int v = Base32.IndexOf(c);
            if (v < 0) continue;
            buffer = (buffer << 5) | v; bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return bytes.ToArray();
    }

    /// The TOTP code of a base32 secret at a time (RFC 6238 with RFC 4226's truncation).
    public static string TotpCode(string secret, DateTimeOffset at)
    {
        long step = at.ToUnixTimeSeconds() / 30;
        byte[] counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        using var h = new HMACSHA1(FromBase32(secret));
        byte[] mac = h.ComputeHash(counter);
        int o = mac[mac.Length - 1] & 15;
        int bin = ((mac[o] & 0x7f) << 24) | (mac[o + 1] << 16) | (mac[o + 2] << 8) | mac[o + 3];
        return (bin % 1000000).ToString("D6");
    }

    static void AddOtpRoutes()
    {
        On(Api, "CheckPhoneRegistered", r =>
        {
            Account a = ByPhone(r.Seg(1));
            return Response.Json(J(new { registered = a != null && !string.IsNullOrEmpty(a.OtpSecret), uid = a != null ? a.Uid : "" }));
        });
        On(Api, "SetupOtp", r =>
        {
            Account a = Known(r.Seg(1));
            if (a == null) return Response.Json(J(new { error = "unknown_user" }));
            byte[] key = new byte[20];
            RandomNumberGenerator.Fill(key);
            if (a.OtpSecret.Length == 0) a.OtpSecret = ToBase32(key);   // a phone keeps the secret it was set up with
            string account = a.Phone.Length > 0 ? a.Phone : a.Email;
            string uri = "otpauth://totp/" + Uri.EscapeDataString("Golf:" + account) + "?secret=" + a.OtpSecret + "&issuer=Golf&digits=6&period=30";
            return Response.Json(J(new { secret = a.OtpSecret, uri = uri, uid = a.Uid, account = account }));
        });
        On(Api, "VerifyOtp", r =>
        {
            Account a = ByPhone(r.Seg(1));
            if (a == null || string.IsNullOrEmpty(a.OtpSecret)) return Response.Json(J(new { error = "not_registered" }));
            DateTimeOffset now = DateTimeOffset.UtcNow;
            bool ok = new[] { -30, 0, 30 }.Any(d => TotpCode(a.OtpSecret, now.AddSeconds(d)) == r.Seg(2));
            if (!ok) return Response.Json(J(new { error = "invalid_code" }));
            string token = Firebase.Auth.Jwt.Encode(new JObject { ["alg"] = "none", ["typ"] = "JWT" },
                new JObject { ["uid"] = a.Uid, ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.ToUnixTimeSeconds() + 3600 });
            return Response.Json(J(new { token = token, uid = a.Uid }));
        });
    }
}
