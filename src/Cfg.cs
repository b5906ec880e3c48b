/*
 * Finds where settings live and imports a settings file left under the earlier app name. It loads
 * the app's own INI plus a legacy INI used only for colours and language, then sets the UI
 * language and theme. Own starts empty, so Load must run before Lang, ThemeMode or ApplyTheme
 * reflect the file. ThemeMode is derived from keys in Own; SetTheme rewrites those keys, and
 * ApplyTheme merges colours from the chosen sources into one Ini handed to Theme.Apply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Ixvavex
{
    internal static class Cfg
    {
        // Vega's own settings (Ixvavex.ini remains a legacy fallback read for
        // colors and language.)
        public const string App = "Vega";
        public const string Version = "0.17.1";
        public static string IxvavexIniPath; // where the legacy theme/colors were read from

        private static string dir;

        /// <summary>
        /// Each access goes through ConfigDir, which probes once and caches the result.
        /// </summary>
        public static string IniPath { get { return Path.Combine(ConfigDir, "Vega.ini"); } }

        public static string ConfigDir
        {
            get
            {
                // The directory is chosen on first use and cached. It is the executable's folder
                // if a test file can be written there, otherwise a per-user application-data
                // subfolder named App.
                if (dir != null) return dir;
                string local = AppDomain.CurrentDomain.BaseDirectory;
                string target = local;
                if (!CanWrite(local))
                {
                    target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App);
                    // A failure to create the folder is ignored; later reads and writes fail
                    // inside their own try blocks.
                    try { Directory.CreateDirectory(target); } catch { }
                }
                return dir = target;
            }
        }

        private static bool CanWrite(string d)
        {
            // Writes and deletes a randomly named file. Any exception, such as access denied,
            // counts as not writable.
            try { string p = Path.Combine(d, ".vega-write-test-" + Guid.NewGuid().ToString("N").Substring(0, 6)); File.WriteAllText(p, "x"); File.Delete(p); return true; }
            catch { return false; }
        }

        public static string MigratedFrom;

        // One-shot import of the settings file kept under the app's old name
        // (IxvavexEdit.ini).
        private static void MigrateOldName()
        {
            try
            {
                // Runs only while the new settings file does not exist, so it imports once and
                // never overwrites. The first old file found wins, and its path is kept in
                // MigratedFrom.
                if (File.Exists(IniPath)) return;
                foreach (string p in new string[] {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxvavexEdit.ini"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxvavexEdit", "IxvavexEdit.ini") })
                {
                    if (File.Exists(p))
                    {
                        File.Copy(p, IniPath);
                        MigratedFrom = p;
                        return;
                    }
                }
            }
            catch { }
        }

        public static Ini Own = new Ini();   // Vega.ini  (read/write)
        private static Ini ixvavex = new Ini(); // theme + language fallback only

        public static void Load()
        {
            // Migration must come before loading so that a copied file is read on this same start.
            MigrateOldName();

            // ---- Vega.ini — the app's own settings --------------------
            try { Own = Ini.Load(IniPath); }
            catch { Own = new Ini(); }

            // ---- Ixvavex.ini — legacy colors/language fallback -----------
            ixvavex = new Ini();
            // Candidates are tried in order: a path set in [General] IxvavexIni (quotes stripped,
            // environment variables expanded), the exe folder, its parent folder, then the
            // per-user folder. The first that exists is loaded and recorded in IxvavexIniPath.
            IxvavexIniPath = null;
            string localBase = AppDomain.CurrentDomain.BaseDirectory;
            List<string> cand = new List<string>();
            string pref = Own.Get("General", "IxvavexIni", "");
            if (!string.IsNullOrEmpty(pref)) cand.Add(Environment.ExpandEnvironmentVariables(pref.Trim().Trim('"')));
            cand.Add(Path.Combine(localBase, "Ixvavex.ini"));
            // TrimEnd removes BaseDirectory's trailing separator, so GetDirectoryName returns the
            // parent folder rather than the folder itself.
            try { cand.Add(Path.Combine(Path.GetDirectoryName(localBase.TrimEnd('\\', '/')) ?? localBase, "Ixvavex.ini")); } catch { }
            cand.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvavex", "Ixvavex.ini"));
            foreach (string p in cand)
            {
                try { if (File.Exists(p)) { ixvavex = Ini.Load(p); IxvavexIniPath = p; break; } } catch { }
            }

            // ---- language (Vega.ini wins) then theme ------------------
            L.Init(Lang == "auto" ? ixvavex.Get("General", "Language", "auto") : Lang);
            ApplyTheme();
        }

        // Vega's own language: auto / ja / en in [General] Language
        public static string Lang
        {
            get
            {
                string v = (Own.Get("General", "Language", "auto") ?? "auto").Trim().ToLowerInvariant();
                // Any unrecognised value, such as "de", reads as auto.
                return (v == "ja" || v == "en") ? v : "auto";
            }
            set { Own.Set("General", "Language", value); }
        }

        // Theme mode:
        //   0 = Ixvavex     the [Colors] in Ixvavex.ini, overridden by Vega.ini's
        //   1 = Dark     built-in Vega Dark
        //   2 = Light    built-in Vega Light
        //   3 = Theme    a named user theme ([Theme] Name set)
        //   4 = Vega     Vega.ini's own [Colors] (Theme empty or "Vega")
        public static string ThemeName { get { return (Own.Get("Theme", "Name", "") ?? "").Trim(); } }
        public static int ThemeMode
        {
            get
            {
                // A theme name outranks the Colors Theme key, so Name "x" with Theme Light still
                // gives 3. An unknown Theme value such as "Blue" gives 1.
                if (ThemeName.Length > 0) return 3;
                string v = (Own.Get("Colors", "Theme", null) ?? "").Trim();
                if (v.Length == 0 || v.Equals(App, StringComparison.OrdinalIgnoreCase)) return 4;
                if (v.Equals("Ixvavex", StringComparison.OrdinalIgnoreCase)) return 0;
                return v.Equals("Light", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            }
        }

        public static void SetTheme(int mode, Ini file, string name)
        {
            // Mode 3 needs a source file; without one, nothing changes.
            if (mode == 3 && file == null) return;
            // Start over: drop the [Colors] and [Theme] blocks
            Own.Data.Remove("Colors");
            Own.Data.Remove("Theme");
            // Mode 3 first gets App here, and the base check below then overwrites it with Light
            // or Dark; ThemeMode still reports 3 because the name is set. Any mode other than 0 to
            // 2 writes App, which reads back as 4.
            Own.Set("Colors", "Theme", mode == 0 ? "Ixvavex" : mode == 1 ? "Dark" : mode == 2 ? "Light" : Cfg.App);
            if (mode == 3)
            {
                Own.Set("Theme", "Name", string.IsNullOrEmpty(name) ? "theme" : name);
                // Base defaults to Dark; only Light, in any case, selects Light.
                bool light = string.Equals((file.Get("Theme", "Base", "Dark") ?? "").Trim(), "Light", StringComparison.OrdinalIgnoreCase);
                Own.Set("Colors", "Theme", light ? "Light" : "Dark");
                Dictionary<string, string> c;
                if (file.Data.TryGetValue("Colors", out c))
                    foreach (string[] role in Theme.Items)
                    {
                        string v;
                        Color cv;
                        if (c.TryGetValue(role[0], out v) && Theme.TryParse(v, out cv))
                            Own.Set("Colors", role[0], Theme.Hex(cv));
                    }
            }
        }

        // Resolve the theme per the active mode. In Ixvavex mode the [Colors] of
        // Ixvavex.ini come first and Vega.ini's override them (bar its Theme key).
        public static void ApplyTheme()
        {
            Ini src = new Ini();
            int mode = ThemeMode;
            // In mode 0 the legacy file is read first and Own second, so a key present in both
            // takes Own's value. Own's Theme key is skipped, so the legacy file's Theme value, if
            // any, survives. Other modes read Own alone.
            foreach (Ini ini in mode == 0 ? new Ini[] { ixvavex, Own } : new Ini[] { Own })
            {
                Dictionary<string, string> c;
                if (ini.Data.TryGetValue("Colors", out c))
                    foreach (KeyValuePair<string, string> kv in c)
                    {
                        if (mode == 0 && ini == Own && kv.Key.Equals("Theme", StringComparison.OrdinalIgnoreCase)) continue;
                        src.Set("Colors", kv.Key, kv.Value);
                    }
            }
            // Mode 4 forces Theme to App even when the key was empty or absent.
            if (mode == 4) src.Set("Colors", "Theme", Cfg.App);
            Theme.Apply(src);
        }

        public static void Save()
        {
            // Write errors are ignored, and the temporary-file step in Ini.Save leaves the
            // previous file as it was.
            try { Own.Save(IniPath); } catch { }
        }
    }
}
