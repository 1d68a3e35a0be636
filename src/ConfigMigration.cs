/*
 * Moves orphaned values, which are raw strings BepInEx loaded from the file but that match no
 * bound setting, found through a reflected dictionary on ConfigFile. Run only rewrites that
 * dictionary: it deletes dropped keys, then renames single keys, then renames whole sections, all
 * in place. Move is the direct route: it takes one orphan's raw string, removes it and writes it
 * into a live entry. Both return quietly when the dictionary cannot be reached.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;

namespace Quariza.Fixedheim
{
    // Carries values that BepInEx keeps as orphaned entries (settings whose section or key was
    // renamed) over to the current settings.
    internal static class ConfigMigration
    {
        /// <summary>
        /// One single-key rename for Run, from an old section and key to a new section and key.
        /// </summary>
        internal sealed class KeyMove
        {
            public string OldSection, OldKey, NewSection, NewKey;
            public KeyMove(string oldSection, string oldKey, string newSection, string newKey)
            { OldSection = oldSection; OldKey = oldKey; NewSection = newSection; NewKey = newKey; }
        }

        /// <summary>
        /// Non-public binding flags are included in the lookup; if the property is not found this
        /// stays null and Orphans returns null.
        /// </summary>
        private static readonly PropertyInfo OrphansProperty =
            typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Returns the live dictionary, not a copy, so removals by callers change the ConfigFile
        /// itself. Returns null when the property is missing, its getter throws, or it holds
        /// another type.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
        {
            try
            {
                return OrphansProperty == null
                    ? null
                    : OrphansProperty.GetValue(config, null) as Dictionary<ConfigDefinition, string>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Consumes the orphan: it is removed before the value is applied, so a second call for the
        /// same old key finds nothing and leaves the entry alone.
        /// </summary>
        internal static void Move(ConfigFile config, ConfigEntryBase entry, string oldSection, string oldKey)
        {
            if (config == null || entry == null) return;
            Dictionary<ConfigDefinition, string> orphans = Orphans(config);
            if (orphans == null) return;
            ConfigDefinition def = new ConfigDefinition(oldSection, oldKey);
            string raw;
            if (!orphans.TryGetValue(def, out raw)) return;
            orphans.Remove(def);
            Apply(entry, raw);
        }

        internal static void Run(ConfigFile config, IDictionary<string, string> sections,
            IList<KeyMove> keys = null, IList<string[]> dropped = null)
        {
            if (config == null) return;
            Dictionary<ConfigDefinition, string> orphans = Orphans(config);
            if (orphans == null || orphans.Count == 0) return;

            if (dropped != null)
                foreach (string[] d in dropped) orphans.Remove(new ConfigDefinition(d[0], d[1]));

            if (keys != null)
            {
                foreach (KeyMove k in keys)
                {
                    ConfigDefinition from = new ConfigDefinition(k.OldSection, k.OldKey);
                    string raw;
                    if (!orphans.TryGetValue(from, out raw)) continue;
                    orphans.Remove(from);
                    // A key move replaces any orphan already stored under the new definition.
                    // Section renames below do not.
                    orphans[new ConfigDefinition(k.NewSection, k.NewKey)] = raw;
                }
            }

            if (sections != null)
            {
                // The keys are copied because entries are removed and added during the loop. Key
                // moves done above are seen here too. For example, with sections {"Old":"New"},
                // the orphan (Old, Foo) becomes (New, Foo), but it is dropped if (New, Foo) is
                // already present.
                foreach (ConfigDefinition d in new List<ConfigDefinition>(orphans.Keys))
                {
                    string renamed;
                    if (!sections.TryGetValue(d.Section, out renamed)) continue;
                    ConfigDefinition to = new ConfigDefinition(renamed, d.Key);
                    string raw = orphans[d];
                    orphans.Remove(d);
                    // never overwrite an orphaned value already stored under the new section
                    if (!orphans.ContainsKey(to)) orphans[to] = raw;
                }
            }
        }

        private static void Apply(ConfigEntryBase entry, string raw)
        {
            // a corrupted line must not kill the migration pass for the rest of this session
            try { entry.SetSerializedValue(raw); } catch { }
        }
    }
}
