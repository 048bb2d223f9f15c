using System.IO;

namespace CommonAPI
{
    /// <summary>The one source file key a trial allows, kept in the trial key file (Data/TrialKey.dat).</summary>
    public static class DemoUserTrack
    {
        /// <summary>The saved key, or null when none is saved yet.</summary>
        public static string DemoUserIdMailRetrive()
        {
            string path = PathHelper.GetTrialKeyFilePath();
            if (!File.Exists(path)) return null;
            string key = File.ReadAllText(path).Trim();
            return key.Length == 0 ? null : key;
        }

        public static void DemoUserIDMailSave(string key) => File.WriteAllText(PathHelper.GetTrialKeyFilePath(), key);
    }
}
