// Stand-in for Firebase Authentication (Firebase.Auth). Plain: accounts live in memory for this run only. Email
// accounts are made by CreateUserWithEmailAndPasswordAsync and signed in with the same password; a custom token is
// accepted when it is a JWT whose payload names a "uid" (the account is made on first use, as the service does);
// ID tokens are unsigned JWTs carrying the uid and email. No mail is sent: a reset or verification mail is only logged.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase.Auth
{
    public enum AuthError
    {
        None = 0, Failure = 1, InvalidCustomToken = 2, UserDisabled = 6, OperationNotAllowed = 7, EmailAlreadyInUse = 8,
        InvalidEmail = 11, WrongPassword = 12, UserNotFound = 14, WeakPassword = 23, NoSignedInUser = 24, MissingEmail = 36,
        MissingPassword = 37,
    }

    public sealed class UserProfile
    {
        public string DisplayName { get; set; }
        public Uri PhotoUrl { get; set; }
    }

    public sealed class AuthResult
    {
        public FirebaseUser User { get; internal set; }
    }

    public sealed class FirebaseUser
    {
        internal readonly FirebaseAuth m_Auth;
        internal string m_Password;
        internal bool m_Deleted;

        internal FirebaseUser(FirebaseAuth auth, string uid) { m_Auth = auth; UserId = uid; }

        public string UserId { get; }
        public string Email { get; internal set; }
        public string DisplayName { get; internal set; }
        public string PhoneNumber { get; internal set; }
        public Uri PhotoUrl { get; internal set; }
        /// <summary>
        /// This flag never becomes true here, because SendEmailVerificationAsync only logs; with
        /// the real service, following the mailed link verifies the address.
        /// </summary>
        public bool IsEmailVerified { get; internal set; }
        public bool IsAnonymous { get; internal set; }
        public string ProviderId => "firebase";

        /// <summary>An ID token for this user: an unsigned JWT valid for an hour from now.</summary>
        public Task<string> TokenAsync(bool forceRefresh)
        {
            return Tasks.Run(() =>
            {
                if (m_Deleted) throw new FirebaseException((int)AuthError.UserNotFound, "There is no user record corresponding to this identifier.");
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // A real ID token is signed by the service and names the project as issuer and
                // audience. This one is unsigned and has fixed claims, so a server that verifies
                // tokens rejects it. forceRefresh is ignored, and each call builds a fresh token.
                var payload = new JObject
                {
                    ["iss"] = "firebase-auth-standin", ["aud"] = "golf", ["sub"] = UserId, ["user_id"] = UserId,
                    ["iat"] = now, ["exp"] = now + 3600,
                };
                if (Email != null) payload["email"] = Email;
                if (PhoneNumber != null) payload["phone_number"] = PhoneNumber;
                return Jwt.Encode(new JObject { ["alg"] = "none", ["typ"] = "JWT" }, payload);
            });
        }

        public Task UpdateUserProfileAsync(UserProfile profile)
        {
            return Tasks.Run(() =>
            {
                if (m_Deleted) throw new FirebaseException((int)AuthError.UserNotFound, "There is no user record corresponding to this identifier.");
                if (profile.DisplayName != null) DisplayName = profile.DisplayName;
                if (profile.PhotoUrl != null) PhotoUrl = profile.PhotoUrl;
            });
        }

        public Task SendEmailVerificationAsync()
        {
            return Tasks.Run(() =>
            {
                if (string.IsNullOrEmpty(Email)) throw new FirebaseException((int)AuthError.MissingEmail, "The user has no email address.");
                UnityEngine.Debug.Log("[Firebase Auth] verification mail to " + Email + " (not sent: stand-in)");
            });
        }

        public Task DeleteAsync()
        {
            return Tasks.Run(() => m_Auth.Delete(this));
        }
    }

    public sealed class FirebaseAuth
    {
        static FirebaseAuth s_Default;
        static readonly object s_Lock = new object();

        readonly Dictionary<string, FirebaseUser> m_ByUid = new Dictionary<string, FirebaseUser>();
        readonly Dictionary<string, FirebaseUser> m_ByEmail = new Dictionary<string, FirebaseUser>(StringComparer.OrdinalIgnoreCase);
        FirebaseUser m_Current;
        int m_Next;

        public static FirebaseAuth DefaultInstance
        {
            get { FirebaseApp.HookReset(); lock (s_Lock) return s_Default ??= new FirebaseAuth(FirebaseApp.DefaultInstance); }
        }

        /// <summary>
        /// The app argument is ignored, so every app shares the default instance; Firebase gives
        /// each app its own FirebaseAuth.
        /// </summary>
        public static FirebaseAuth GetAuth(FirebaseApp app) => DefaultInstance;

        FirebaseAuth(FirebaseApp app) { App = app; }

        public FirebaseApp App { get; }

        public FirebaseUser CurrentUser { get { lock (s_Lock) return m_Current; } }

        /// <summary>Raised (on the main thread) when the signed-in user changes.</summary>
        public event EventHandler StateChanged;
        public event EventHandler IdTokenChanged;

        internal static void ResetAll() { lock (s_Lock) s_Default = null; }

        void SetCurrent(FirebaseUser u)
        {
            bool changed;
            lock (s_Lock) { changed = !ReferenceEquals(m_Current, u); m_Current = u; }
            if (!changed) return;
            MainThread.Post(() =>
            {
                StateChanged?.Invoke(this, EventArgs.Empty);
                IdTokenChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        static FirebaseException Fail(AuthError e, string message) => new FirebaseException((int)e, message);

        static bool LooksLikeEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return false;
            int at = email.IndexOf('@');
            return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith(".") && email.IndexOf(' ') < 0;
        }

        string NewUid()
        {
            const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var r = new Random(Guid.NewGuid().GetHashCode());
            var sb = new StringBuilder();
            for (int i = 0; i < 28; i++) sb.Append(abc[r.Next(abc.Length)]);
            m_Next++;
            return sb.ToString();
        }

        public Task<AuthResult> CreateUserWithEmailAndPasswordAsync(string email, string password)
        {
            return Tasks.Run(() =>
            {
                if (string.IsNullOrEmpty(email)) throw Fail(AuthError.MissingEmail, "An email address must be provided.");
                if (!LooksLikeEmail(email)) throw Fail(AuthError.InvalidEmail, "The email address is badly formatted.");
                if (string.IsNullOrEmpty(password)) throw Fail(AuthError.MissingPassword, "A password must be provided.");
                if (password.Length < 6) throw Fail(AuthError.WeakPassword, "The given password is invalid. [ Password should be at least 6 characters ]");
                FirebaseUser u;
                lock (s_Lock)
                {
                    if (m_ByEmail.ContainsKey(email)) throw Fail(AuthError.EmailAlreadyInUse, "The email address is already in use by another account.");
                    u = new FirebaseUser(this, NewUid()) { Email = email.ToLowerInvariant(), m_Password = password };
                    m_ByUid[u.UserId] = u;
                    m_ByEmail[email] = u;
                }
                SetCurrent(u);
                return new AuthResult { User = u };
            });
        }

        public Task<AuthResult> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            return Tasks.Run(() =>
            {
                if (string.IsNullOrEmpty(email)) throw Fail(AuthError.MissingEmail, "An email address must be provided.");
                if (!LooksLikeEmail(email)) throw Fail(AuthError.InvalidEmail, "The email address is badly formatted.");
                if (string.IsNullOrEmpty(password)) throw Fail(AuthError.MissingPassword, "A password must be provided.");
                FirebaseUser u;
                lock (s_Lock)
                {
                    if (!m_ByEmail.TryGetValue(email, out u)) throw Fail(AuthError.UserNotFound, "There is no user record corresponding to this identifier. The user may have been deleted.");
                    if (u.m_Password != password) throw Fail(AuthError.WrongPassword, "The password is invalid or the user does not have a password.");
                }
                SetCurrent(u);
                return new AuthResult { User = u };
            });
        }

        public Task<AuthResult> SignInWithCustomTokenAsync(string token)
        {
            return Tasks.Run(() =>
            {
                JObject payload = Jwt.Payload(token);
                string uid = payload?.Value<string>("uid");
                if (string.IsNullOrEmpty(uid)) throw Fail(AuthError.InvalidCustomToken, "The custom token format is incorrect. Please check the documentation.");
                // A token without exp counts as never expiring here, and no signature is checked;
                // the service accepts only signed custom tokens whose expiry is at most an hour
                // after issue.
                long exp = payload.Value<long?>("exp") ?? long.MaxValue;
                if (exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw Fail(AuthError.InvalidCustomToken, "The custom token has expired.");
                FirebaseUser u;
                lock (s_Lock)
                {
                    if (!m_ByUid.TryGetValue(uid, out u)) m_ByUid[uid] = u = new FirebaseUser(this, uid);
                }
                SetCurrent(u);
                return new AuthResult { User = u };
            });
        }

        public Task SendPasswordResetEmailAsync(string email)
        {
            return Tasks.Run(() =>
            {
                if (string.IsNullOrEmpty(email)) throw Fail(AuthError.MissingEmail, "An email address must be provided.");
                if (!LooksLikeEmail(email)) throw Fail(AuthError.InvalidEmail, "The email address is badly formatted.");
                lock (s_Lock)
                    if (!m_ByEmail.ContainsKey(email)) throw Fail(AuthError.UserNotFound, "There is no user record corresponding to this identifier. The user may have been deleted.");
                UnityEngine.Debug.Log("[Firebase Auth] password reset mail to " + email + " (not sent: stand-in)");
            });
        }

        public void SignOut() => SetCurrent(null);

        internal void Delete(FirebaseUser u)
        {
            lock (s_Lock)
            {
                if (u.m_Deleted) throw Fail(AuthError.UserNotFound, "There is no user record corresponding to this identifier.");
                u.m_Deleted = true;
                m_ByUid.Remove(u.UserId);
                if (u.Email != null) m_ByEmail.Remove(u.Email);
            }
            if (ReferenceEquals(CurrentUser, u)) SetCurrent(null);
        }
    }

    /// <summary>Phone sign-in provider. The SMS service is not available here: verification reports a failure.</summary>
    public sealed class PhoneAuthProvider
    {
        readonly FirebaseAuth m_Auth;
        PhoneAuthProvider(FirebaseAuth auth) { m_Auth = auth; }
        public static PhoneAuthProvider GetInstance(FirebaseAuth auth) => new PhoneAuthProvider(auth);
    }

    internal static class Jwt
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static string Encode(JObject header, JObject payload) =>
            B64(Encoding.UTF8.GetBytes(header.ToString(Newtonsoft.Json.Formatting.None))) + "." +
            B64(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None))) + ".";

        public static JObject Payload(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            string[] parts = token.Split('.');
            if (parts.Length != 3) return null;
            try
            {
                string s = parts[1].Replace('-', '+').Replace('_', '/');
                s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s)));
            }
            catch (Exception) { return null; }
        }
    }
}
