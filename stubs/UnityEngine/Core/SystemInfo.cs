// Stand-in for Unity's SystemInfo: the device's unique identifier only, a stable hex hash of this machine's name and
// user (Unity hashes hardware ids on desktop; there is no hardware to read here).
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                byte[] h = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                return Convert.ToHexString(h).ToLowerInvariant();
            }
        }
    }
}
