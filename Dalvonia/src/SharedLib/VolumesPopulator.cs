using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Turns volume-style paths ("\\?\Volume{id}\rest") into paths under the folder the volume is
    /// mounted on. The volumes are read once: on this system from /dev/disk/by-uuid (volume id ->
    /// device) and /proc/mounts (device -> mount folder). Other paths pass through unchanged.
    /// </summary>
    public class VolumesPopulator
    {
        private static readonly object oInstanceLock = new object();
        private static VolumesPopulator oInstance;
        private static readonly Regex regexVolumePath = new Regex(@"^\\\\\?\\Volume\{([0-9A-Fa-f-]+)\}(\\(.*))?$", RegexOptions.Compiled);
        private readonly Dictionary<string, string> dicVolumeRoots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string sPath, byte[] arrBuffer, int nSize);

        public static VolumesPopulator Instance()
        {
            lock (oInstanceLock)
            {
                if (oInstance == null)
                {
                    oInstance = new VolumesPopulator();
                    oInstance.vPopulate();
                }
                return oInstance;
            }
        }

        public bool IsVolumePath(string sPath)
        {
            return !String.IsNullOrEmpty(sPath) && regexVolumePath.IsMatch(sPath);
        }

        /// <summary>
        /// The mounted path of a volume path; the path itself when the volume is not mounted here.
        /// </summary>
        public string GetPath(string sPath)
        {
            Match oMatch = regexVolumePath.Match(sPath ?? "");
            string sRoot;
            if (!oMatch.Success || !dicVolumeRoots.TryGetValue(oMatch.Groups[1].Value, out sRoot))
            {
                return sPath;
            }
            string sRest = oMatch.Groups[3].Value.Replace('\\', Path.DirectorySeparatorChar);
            return String.IsNullOrEmpty(sRest) ? sRoot : Path.Combine(sRoot, sRest);
        }

        private void vPopulate()
        {
            try
            {
                if (!Directory.Exists("/dev/disk/by-uuid") || !File.Exists("/proc/mounts"))
                {
                    return;
                }
                Dictionary<string, string> dicMounts = new Dictionary<string, string>();
                foreach (string sLine in File.ReadAllLines("/proc/mounts"))
                {
                    string[] arrParts = sLine.Split(' ');
                    if (arrParts.Length > 1 && arrParts[0].StartsWith("/dev/") && !dicMounts.ContainsKey(arrParts[0]))
                    {
                        // /proc/mounts writes a space in a folder name as \040.
                        dicMounts.Add(arrParts[0], arrParts[1].Replace("\\040", " "));
                    }
                }
                foreach (string sLink in Directory.GetFiles("/dev/disk/by-uuid"))
                {
                    byte[] arrTarget = new byte[4096];
                    int nLength = readlink(sLink, arrTarget, arrTarget.Length);
                    if (nLength <= 0)
                    {
                        continue;
                    }
                    string sDevice = Path.GetFullPath(Path.Combine("/dev/disk/by-uuid", Encoding.UTF8.GetString(arrTarget, 0, nLength)));
                    string sMount;
                    if (dicMounts.TryGetValue(sDevice, out sMount))
                    {
                        dicVolumeRoots[Path.GetFileName(sLink)] = sMount;
                    }
                }
            }
            catch (Exception)
            {
                // Without the system's volume lists no volume path can be mapped; they pass through.
            }
        }
    }
}
