using UnityEngine;

namespace Mivalix.Tools
{
    /// <summary>
    /// Frame-rate control of the host.
    /// </summary>
    public static class FPSManager
    {
        /// <summary>Restores the full frame rate (the platform default).</summary>
        public static void SetMaxFPS()
        {
            Application.targetFrameRate = -1;
        }
    }
}
