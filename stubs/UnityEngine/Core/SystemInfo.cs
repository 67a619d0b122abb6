<<<<<<< HEAD
// Stand-in for Unity's SystemInfo: the device's unique identifier only, a stable hex hash of this machine's name and
// user (Unity hashes hardware ids on desktop; there is no hardware to read here).
=======
// Stand-in for Unity's SystemInfo: the device identifier is a stable hash of this machine's name.
>>>>>>> main
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class SystemInfo
    {
<<<<<<< HEAD
        public static string deviceUniqueIdentifier
        {
            get
            {
                byte[] h = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                return Convert.ToHexString(h).ToLowerInvariant();
            }
        }
=======
        public static string deviceUniqueIdentifier =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
>>>>>>> main
    }
}
