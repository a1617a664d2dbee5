using System;

namespace LorlaTro
{
    /// <summary>
    /// Moves paths on the user's home drive to the home share
    /// </summary>
    public class MitalixHomePath
    {
        /// <summary>
        /// A path that starts with HOMEDRIVE becomes one on HOMESHARE when both are set; every other path comes back unchanged
        /// </summary>
        public string ResolveHomeShare(string path)
        {
            string homeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
            string homeShare = Environment.GetEnvironmentVariable("HOMESHARE");

            if (string.IsNullOrEmpty(homeDrive) || string.IsNullOrEmpty(homeShare) || !path.StartsWith(homeDrive, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            return homeShare.TrimEnd('\\') + path.Substring(homeDrive.Length);
        }
    }
}
