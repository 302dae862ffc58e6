/*
 * Keeps the user's settings in static properties that the whole process shares, backed by values
 * under HKEY_CURRENT_USER. The static constructor loads them on first use of the class, and Save
 * writes every property back. Load reads the older key only when the current key does not exist,
 * while Save always writes the current key, so the older key is read only until the first save.
 * Registry errors are swallowed, and the affected properties keep their current values.
 */
using Microsoft.Win32;

namespace ZipClean
{
    public static class AppConfig
    {
        /// <summary>
        /// Save writes only here.
        /// </summary>
        private const string Key = @"Software\7eZip\Settings";
        /// <summary>
        /// Read-only fallback, used when Key is absent.
        /// </summary>
        private const string OldKey = @"Software\ZipClean\Settings";

        public static bool DarkMode { get; set; }
        public static bool ClassicMenu { get; set; }
        public static bool OpenFolderAfterExtract { get; set; }
        public static bool DeleteSourceAfterCompress { get; set; }
        public static string LastFormat { get; set; } = "";
        public static int LastLevel { get; set; } = 3;
        public static int OverwriteMode { get; set; }
        public static bool AutoCheckUpdate { get; set; } = true;
        public static long LastUpdateCheck { get; set; } = 0;
        public static int WinX { get; set; } = int.MinValue;
        public static int WinY { get; set; } = int.MinValue;
        public static int WinW { get; set; } = 940;
        public static int WinH { get; set; } = 620;

        /// <summary>
        /// Any first access to a property or method runs Load, so the initializer defaults are
        /// replaced before use.
        /// </summary>
        static AppConfig() => Load();

        public static void Load()
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(Key) ?? Registry.CurrentUser.OpenSubKey(OldKey);
                // With neither key present, every property keeps its initializer default.
                if (k is null) { return; }
                LastFormat = k.GetValue("LastFormat") as string ?? "";
                LastLevel = ToInt(k.GetValue("LastLevel"), 3);
                DarkMode = ToInt(k.GetValue("DarkMode"), 0) != 0;
                ClassicMenu = ToInt(k.GetValue("ClassicMenu"), 0) != 0;
                OpenFolderAfterExtract = ToInt(k.GetValue("OpenFolderAfterExtract"), 0) != 0;
                DeleteSourceAfterCompress = ToInt(k.GetValue("DeleteSourceAfterCompress"), 0) != 0;
                OverwriteMode = ToInt(k.GetValue("OverwriteMode"), 0);
                AutoCheckUpdate = ToInt(k.GetValue("AutoCheckUpdate"), 1) != 0;
                // Kept as a string because a long does not fit a DWORD; Save writes it with
                // ToString to match.
                LastUpdateCheck = long.TryParse(k.GetValue("LastUpdateCheck") as string, out var t) ? t : 0;
                WinX = ToInt(k.GetValue("WinX"), int.MinValue);
                WinY = ToInt(k.GetValue("WinY"), int.MinValue);
                WinW = ToInt(k.GetValue("WinW"), 940);
                WinH = ToInt(k.GetValue("WinH"), 620);
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                // CreateSubKey opens the key or creates it if it is missing.
                using var k = Registry.CurrentUser.CreateSubKey(Key);
                k.SetValue("LastFormat", LastFormat);
                k.SetValue("LastLevel", LastLevel, RegistryValueKind.DWord);
                k.SetValue("DarkMode", DarkMode ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("ClassicMenu", ClassicMenu ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("OpenFolderAfterExtract", OpenFolderAfterExtract ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("DeleteSourceAfterCompress", DeleteSourceAfterCompress ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("OverwriteMode", OverwriteMode, RegistryValueKind.DWord);
                k.SetValue("AutoCheckUpdate", AutoCheckUpdate ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("LastUpdateCheck", LastUpdateCheck.ToString());
                k.SetValue("WinX", WinX, RegistryValueKind.DWord);
                k.SetValue("WinY", WinY, RegistryValueKind.DWord);
                k.SetValue("WinW", WinW, RegistryValueKind.DWord);
                k.SetValue("WinH", WinH, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Handles DWORD ints and numeric strings alike. A non-numeric value such as "abc" makes
        /// Convert throw, and def is returned.
        /// </summary>
        private static int ToInt(object? v, int def) { try { return v is null ? def : Convert.ToInt32(v); } catch { return def; } }
    }
}
