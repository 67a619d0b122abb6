// Stand-in for the game's OTP sign-in routes on api.example (an authenticator-app login for accounts that have a phone
// number): CheckPhoneRegistered/<phone> finds the account holding that phone, SetupOtp/<uid> makes the account's TOTP
// secret (RFC 6238: HMAC-SHA1, 30 s steps, 6 digits) and hands back its otpauth:// URI for the QR code, and
// VerifyOtp/<phone>/<code> checks a code (one step either side) and answers a Firebase custom token (an unsigned JWT
// naming the uid, valid one hour) or an error. Secrets live in memory for this run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static partial class GameServer
{
    const string Api = "api.example";
    static readonly Dictionary<string, byte[]> s_OtpSecrets = new Dictionary<string, byte[]>();

    static void ResetOtp() => s_OtpSecrets.Clear();

    static Account ByPhone(string phone) =>
        s_Accounts.Values.FirstOrDefault(a => !string.IsNullOrEmpty(phone) && a.Phone == phone);

    static void AddOtpRoutes()
    {
        On(Api, "CheckPhoneRegistered", r =>
        {
            Account a = ByPhone(r.Seg(1));
            return Response.Json(J(new { registered = a != null, uid = a?.Uid ?? "" }));
        });
        On(Api, "SetupOtp", r =>
        {
            Account a = Known(r.Seg(1));
            if (a == null) return Response.Json(J(new { error = "user_not_found" }));
            if (!s_OtpSecrets.TryGetValue(a.Uid, out byte[] key)) s_OtpSecrets[a.Uid] = key = RandomNumberGenerator.GetBytes(20);
            string account = a.Phone.Length > 0 ? a.Phone : a.Email;
            string secret = Base32(key);
            string uri = "otpauth://totp/TalvaTo:" + Uri.EscapeDataString(account) + "?secret=" + secret + "&issuer=TalvaTo&digits=6&period=30";
            return Response.Json(J(new { secret = secret, uri = uri, uid = a.Uid, account = account }));
        });
        On(Api, "VerifyOtp", r =>
        {
            Account a = ByPhone(r.Seg(1));
            if (a == null) return Response.Json(J(new { error = "phone_not_registered" }));
            if (!s_OtpSecrets.TryGetValue(a.Uid, out byte[] key)) return Response.Json(J(new { error = "otp_not_setup" }));
            long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            string code = r.Seg(2).Trim();
            bool ok = code.Length == 6 && Enumerable.Range(-1, 3).Any(d => Totp(key, step + d) == code);
            if (!ok) return Response.Json(J(new { error = "invalid_code" }));
            string token = B64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." +
                           B64Url(J(new { uid = a.Uid, exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 })) + ".";
            return Response.Json(J(new { token = token, uid = a.Uid }));
        });
    }

    static string Totp(byte[] key, long step)
    {
        byte[] msg = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        byte[] h = HMACSHA1.HashData(key, msg);
        int o = h[h.Length - 1] & 0x0f;
        int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % 1000000).ToString("D6");
    }

    static string Base32(byte[] data)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        int buf = 0, bits = 0;
        foreach (byte b in data)
        {
            buf = (buf << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(abc[(buf >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(abc[(buf << (5 - bits)) & 31]);
        return sb.ToString();
    }

    static string B64Url(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
