using System;

namespace AutoUpdate.Helpers
{
    static class InstallScopeHelper
    {
        /// <summary>
        /// An elevated administrator on Windows, root elsewhere.
        /// </summary>
        public static bool IsProcessElevated()
        {
            return Environment.IsPrivilegedProcess;
        }
    }
}
