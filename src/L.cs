using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// English-first localization: every user-visible string is a literal ENGLISH SENTENCE in the
    /// code, and translations are plain YAML key-value files - no C# per language.
    ///
    /// Resolution order:
    ///   1. <game language>.yml in BepInEx/config/ValheimReforged/Translations/   (player overrides / new languages)
    ///   2. <game language>.yml beside the plugin                                  (bundled translations)
    ///   3. English.yml embedded in the assembly                                   (always present)
    ///   4. the literal English string in code                                     (last resort)
    ///
    /// Files are overlaid on top of the embedded English, so a translation only needs to contain the
    /// keys it changes; everything else falls through to English.
    ///
    /// YAML subset, intentionally tiny and dependency-free:  one `key: "value"` per line, double or
    /// single quotes, escapes \" \' \\ \n \t inside double quotes, `#` comments.
    /// </summary>
    public static class L
    {
        const string Fallback = "English";
        static Dictionary<string, string> english;          // embedded baseline, never replaced
        static Dictionary<string, string> current;          // active = English + overlay
        static string lang = "";
        static float nextCheck;

        static string PluginDir
        {
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Translations"); }
        }
        static string UserDir
        {
            get { return Path.Combine(Paths.ConfigPath, Path.Combine("ValheimReforged", "Translations")); }
        }
        static string GameLanguage()
        {
            // A missing Localization instance, or any error from it, falls back to English.
            try { return Localization.instance != null ? Localization.instance.GetSelectedLanguage() : Fallback; }
            catch { return Fallback; }
        }

        // Re-read on demand: cheap, and lets a language switch apply without restarting the game.
        static void Ensure()
        {
            if (english == null)
            {
                // The baseline stacks the embedded text, then English.yml beside the plugin, then
                // the config copy; later files override earlier keys.
                english = LoadEmbeddedEnglish();
                Overlay(english, Path.Combine(PluginDir, "English.yml"));
                Overlay(english, Path.Combine(UserDir, Fallback + ".yml"));
                // current aliases the baseline until another language is picked.
                current = english;
                // Creating the config folder gives players a place to put files; any failure is
                // ignored.
                try { Directory.CreateDirectory(UserDir); } catch { }
            }

            // The language is polled at most once per real second; the baseline loads on the first
            // call regardless.
            if (Time.realtimeSinceStartup < nextCheck) return;
            nextCheck = Time.realtimeSinceStartup + 1f;
            string want = GameLanguage();
            if (want == lang) return;
            lang = want;
            // English reuses the baseline, which is read only on the first call, so edited English
            // files apply only after a restart.
            if (want == Fallback) { current = english; return; }

            // next holds only the overlay's keys; T falls back to the English baseline for the
            // rest.
            var next = new Dictionary<string, string>();
            bool found = Overlay(next, Path.Combine(PluginDir, want + ".yml"));
            // |= still calls Overlay, so the config file is read after the bundled one and its
            // values win; || would skip it.
            found |= Overlay(next, Path.Combine(UserDir, want + ".yml"));
            if (!found) found = TryRelated(next, want);   // no exact file: same-language variant
            current = next;
            if (found) Plugin.Log.LogInfo("Translation loaded: " + want + " (" + next.Count + " entries)");
            else Plugin.Log.LogInfo("No translation for '" + want + "'; using English. "
                + "Copy English.yml to " + Path.Combine(UserDir, want + ".yml") + " and translate the values to add it.");
        }

        // No exact file: load the first file whose name starts with the language's base
        // (the part before '_'), looking beside the plugin first, then in the config folder.
        static bool TryRelated(Dictionary<string, string> into, string language)
        {
            // For "X_Y" the search pattern is "X*.yml"; a name without '_', or starting with it,
            // is used whole. Only the first file that loads counts, in the order the file system
            // returns.
            int cut = language.IndexOf('_');
            string prefix = cut > 0 ? language.Substring(0, cut) : language;
            foreach (string dir in new[] { PluginDir, UserDir })
            {
                // An error in one folder abandons only that folder; the next is still tried.
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir, prefix + "*.yml"))
                    {
                        if (Overlay(into, f))
                        {
                            Plugin.Log.LogInfo("Using related translation " + Path.GetFileName(f) + " for " + language);
                            return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        static Dictionary<string, string> LoadEmbeddedEnglish()
        {
            var d = new Dictionary<string, string>();
            try
            {
                // The resource must be embedded under exactly this name. Without it the baseline
                // is empty and T returns keys unchanged unless files supply them.
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("English.yml"))
                    if (st != null)
                        using (var r = new StreamReader(st, Encoding.UTF8))
                            Parse(r.ReadToEnd(), d);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read embedded English.yml: " + ex.Message); }
            return d;
        }

        static bool Overlay(Dictionary<string, string> into, string path)
        {
            try
            {
                // A missing file is not an error. A read failure is logged and also returns false.
                if (!File.Exists(path)) return false;
                Parse(File.ReadAllText(path, Encoding.UTF8), into);
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read " + path + ": " + ex.Message); return false; }
        }

        // Minimal, forgiving parser: `key: "value"` / `key: 'value'` / `key: bare value` (to end of line).
        static void Parse(string text, Dictionary<string, string> into)
        {
            foreach (string raw in text.Split('\n'))
            {
                // Trimming drops indentation, so nested YAML is flattened; '#' starts a comment
                // only at line start.
                string line = raw.Trim('\r').Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // The first colon splits the line, so values may contain ':' but keys cannot. A
                // later duplicate key wins.
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim();
                string val = line.Substring(colon + 1).Trim();
                into[key] = Unquote(val);
            }
        }

        static string Unquote(string v)
        {
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
            {
                var sb = new StringBuilder();
                for (int i = 1; i < v.Length - 1; i++)
                {
                    char c = v[i];
                    // Any escaped char other than n and t is kept as itself, which covers \" \'
                    // \\. A backslash right before the closing quote stays literal.
                    if (c == '\\' && i + 1 < v.Length - 1)
                    {
                        char n = v[++i];
                        sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
            if (v.Length >= 2 && v[0] == '\'' && v[v.Length - 1] == '\'')
                return v.Substring(1, v.Length - 2).Replace("''", "'");
            // A value with an unmatched quote is kept as written, quote included.
            return v;
        }

        /// <summary>True when the key has a translation or an English entry.</summary>
        public static bool Has(string key)
        {
            Ensure();
            return (current != null && current.ContainsKey(key)) || english.ContainsKey(key);
        }

        /// <summary>Translated string for a key. Unknown keys return the key (itself an English literal).</summary>
        public static string T(string key)
        {
            Ensure();
            string v; if (current != null && current.TryGetValue(key, out v)) return v;
            if (english.TryGetValue(key, out v)) return v;
            return key;
        }

        /// <summary>Translated format string. Use {0}, {1}, ... placeholders. Arguments should be pre-translated/pre-formatted.</summary>
        public static string F(string key, params object[] args)
        {
            string f = T(key);
            // A malformed format string or too few arguments returns the unformatted text instead
            // of throwing.
            try { return string.Format(f, args); } catch (FormatException) { return f; }
        }
    }
}
