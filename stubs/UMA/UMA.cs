// Stand-in for UMA (Unity Multipurpose Avatar, asset-store package): the avatar's generated data (UMAData) with
// its pending-build flags. No meshes are generated; whoever builds the avatar sets and clears the flags.
using UnityEngine;

namespace UMA
{
    public class UMAData : MonoBehaviour
    {
        // Set while a build is pending; cleared when the build is done.
        public bool isMeshDirty;
        public bool isShapeDirty;
        public bool isTextureDirty;
    }
}
