using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace CyveTix
{
    // Removes entries from the config file that no setting bound in this version owns
    // (renamed or removed settings), together with their comment blocks and any
    // section left empty. If more than MaxPrunePerLoad such entries are found, nothing
    // is removed and a warning is logged instead. Before that, ConfigFile's orphaned
    // entries are cleared by reflection.
    internal static class ConfigHousekeeping
    {
        private const int MaxPrunePerLoad = 200;

        public static void PruneLegacyEntries(ConfigFile config, ManualLogSource log)
        {
            try
            {
                string path = config.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

                var bound = new HashSet<string>();
                // The file scan must build the same "Section|Key" form. The default string
                // comparer makes the match case-sensitive.
                foreach (var d in config.Keys) bound.Add(d.Section + "|" + d.Key);
                // With no bindings, every line would count as unbound, so an empty set stops here
                // instead of emptying the file.
                if (bound.Count == 0) return;

                string[] lines = File.ReadAllLines(path);
                List<string> found = FindUnbound(lines, bound);
                if (found.Count == 0) return;
                // Above the limit, the file is left exactly as read.
                if (found.Count > MaxPrunePerLoad)
                {
                    log.LogWarning("Config housekeeping: found " + found.Count
                        + " entries this version does not know about (over the " + MaxPrunePerLoad
                        + " safety limit). Nothing was removed.");
                    return;
                }

                // The orphaned entries are cleared only when they are pruned, so over the limit
                // the next save keeps them.
                ClearUnrecognizedLines(config);
                List<string> kept = DropUnbound(lines, bound);
                // The file is written as UTF-8 without a byte order mark.
                File.WriteAllLines(path, kept, new System.Text.UTF8Encoding(false));
                log.LogInfo("Config housekeeping: removed " + found.Count
                    + " leftover entries from " + Path.GetFileName(path)
                    + " (renamed or removed settings; the values of renamed settings were kept): "
                    + string.Join(", ", found.ToArray()));
            }
            catch (Exception ex)
            {
                // Any failure, including a failed read or write, is only logged and never
                // rethrown.
                log.LogWarning("Config housekeeping skipped: " + ex.Message);
            }
        }

        // Entries in the file that no binding in this version owns.
        private static List<string> FindUnbound(string[] lines, HashSet<string> bound)
        {
            var found = new List<string>();
            // Entries above the first header belong to section "".
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // "[]" is not a header; IsKeyLine then skips it because it starts with "[".
                if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                if (!IsKeyLine(line)) continue;
                // The key is the trimmed text before the first '=', so an '=' inside the value
                // does not change it.
                string key = line.Substring(0, line.IndexOf('=')).Trim();
                if (!bound.Contains(section + "|" + key))
                    found.Add("[" + section + "] " + key);
            }
            return found;
        }

        // Copies every line we own, dropping entries no binding claims. Emptied
        // sections and the doubled blank line a dropped block leaves are folded away.
        private static List<string> DropUnbound(string[] lines, HashSet<string> bound)
        {
            var drop = new bool[lines.Length];
            string section = "";
            var sectionHeader = new Dictionary<string, int>();
            var sectionKept = new Dictionary<string, int>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
                {
                    section = line.Substring(1, line.Length - 2);
                    // If a header repeats, the last one is recorded, and kept counts add up across
                    // all of its occurrences.
                    sectionHeader[section] = i;
                    if (!sectionKept.ContainsKey(section)) sectionKept[section] = 0;
                    continue;
                }
                if (!IsKeyLine(line)) continue;
                string key = line.Substring(0, line.IndexOf('=')).Trim();
                if (bound.Contains(section + "|" + key)) sectionKept[section] = sectionKept[section] + 1;
                else { drop[i] = true; DropDocComment(lines, i, drop); }
            }
            foreach (var pair in sectionKept)
                if (pair.Value == 0 && sectionHeader.ContainsKey(pair.Key))
                {
                    int h = sectionHeader[pair.Key];
                    drop[h] = true;
                    // An emptied section loses its header and the blank lines directly below it.
                    for (int i = h + 1; i < lines.Length && lines[i].Trim().Length == 0; i++) drop[i] = true;
                }

            var kept = new List<string>(lines.Length);
            int blanks = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                if (drop[i]) continue;
                if (lines[i].Trim().Length == 0)
                {
                    blanks++;
                    // Consecutive blank lines collapse to one, including blanks that become
                    // adjacent once dropped lines are removed.
                    if (blanks > 1 && kept.Count > 0) continue;
                }
                else blanks = 0;
                kept.Add(lines[i]);
            }
            // Trailing blank lines are removed.
            while (kept.Count > 0 && kept[kept.Count - 1].Trim().Length == 0)
                kept.RemoveAt(kept.Count - 1);
            return kept;
        }

        // A comment block immediately above an entry documents that entry, so it
        // goes with it, along with one blank line above the block.
        private static void DropDocComment(string[] lines, int keyIndex, bool[] drop)
        {
            int i = keyIndex - 1;
            // The walk stops at the first line that is not a comment, so a comment separated from
            // the entry by a blank line stays.
            while (i >= 0 && lines[i].Trim().StartsWith("#")) { drop[i] = true; i--; }
            // Only one blank line above the comment block is dropped.
            if (i >= 0 && lines[i].Trim().Length == 0) drop[i] = true;
        }

        private static bool IsKeyLine(string line)
        {
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("[")) return false;
            // An '=' at position 0 means there is no key.
            return line.IndexOf('=') > 0;
        }

        // Empties ConfigFile's orphaned-entries dictionary, so entries it holds are
        // not written back to the file.
        private static void ClearUnrecognizedLines(ConfigFile config)
        {
            try
            {
                // If this private field is absent, or any step throws, the method returns quietly
                // and the orphans stay.
                FieldInfo f = typeof(ConfigFile).GetField("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (f == null) return;
                object dict = f.GetValue(config);
                if (dict == null) return;
                MethodInfo clear = dict.GetType().GetMethod("Clear");
                if (clear != null) clear.Invoke(dict, null);
            }
            catch { }
        }
    }
}
