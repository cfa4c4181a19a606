// Stand-in for the host engine's Utility namespace (NationalInstruments.TestStand.Utility): file helpers.
using System.IO;

namespace NationalInstruments.TestStand.Utility
{
    public static class LongFile
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }
    }

    public static class LongPath
    {
        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }
    }
}
