/*
 * Collects every flag key the game data refers to, so the monitor can list flags that have never
 * been set. Numeric keys come from triggers, placed entities, and sprites of animated entities and
 * their templates; named keys come only from triggers. Keys are canonical decimal strings or
 * trimmed names held in one ordinal set. CompareKeys sets the order, and the payload builder
 * reuses it.
 */
using System.Globalization;
using Selvador.Data;

namespace Selvador.DebugMonitor;

/// <summary>Builds the set of flag ids / names referenced by triggers and entity wiring (for the dev flag panel).</summary>
public static class GameFlagReferenceIndex
{
    public static IReadOnlyList<string> Build(GameData data)
    {
        // Ordinal, so "Door" and "door" stay two separate keys.
        var keys = new HashSet<string>(StringComparer.Ordinal);

        CollectFromTriggers(data.Triggers, keys);

        foreach (var ent in data.Entities)
        {
            if (ent.Flag > 0)
                keys.Add(ent.Flag.ToString(CultureInfo.InvariantCulture));
            if (ent.InvFlag > 0)
                keys.Add(ent.InvFlag.ToString(CultureInfo.InvariantCulture));
        }

        CollectFromAnimated(data.AnimatedEntities, keys);
        CollectFromAnimated(data.AnimatedEntityTemplates, keys);

        var list = new List<string>(keys);
        list.Sort(CompareKeys);
        return list;
    }

    /// <summary>
    /// Numbers come before names and sort by value; names sort without case. "10", "alpha", "2",
    /// "Beta" order as "2", "10", "alpha", "Beta".
    /// </summary>
    public static int CompareKeys(string a, string b)
    {
        bool na = int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ia);
        bool nb = int.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ib);
        if (na && nb)
            return ia.CompareTo(ib);
        if (na)
            return -1;
        if (nb)
            return 1;
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static void CollectFromAnimated(IReadOnlyList<AnimatedEntityData> entities, HashSet<string> keys)
    {
        foreach (var e in entities)
        {
            foreach (var anim in e.Animations)
            {
                foreach (var frame in anim.Frames)
                {
                    foreach (var sp in frame.Sprites)
                    {
                        if (sp.FlagId > 0)
                            keys.Add(sp.FlagId.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }

    private static void CollectFromTriggers(TriggerSetData? set, HashSet<string> keys)
    {
        if (set?.Triggers == null)
            return;

        foreach (var trigger in set.Triggers)
        {
            if (trigger.Conditions != null)
            {
                foreach (var cond in trigger.Conditions)
                {
                    string t = Normalize(cond.Type);
                    // flag_set conditions supply only numeric ids through Value; names and ids of
                    // 0 or less are ignored.
                    if (t == "flag_set")
                    {
                        string raw = cond.Value ?? string.Empty;
                        if (TryParseInt(raw, out int id) && id > 0)
                            keys.Add(id.ToString(CultureInfo.InvariantCulture));
                        continue;
                    }

                    if (t == "flag")
                    {
                        // A non-blank EntityId takes precedence over Value as the flag key.
                        string raw = string.IsNullOrWhiteSpace(cond.EntityId) ? cond.Value ?? string.Empty : cond.EntityId;
                        raw = raw.Trim();
                        if (string.IsNullOrEmpty(raw))
                            continue;
                        // A key reading true or false is skipped, so a boolean Value is never
                        // listed as a flag.
                        if (bool.TryParse(raw, out _))
                            continue;
                        TryAddFlagKey(raw, keys);
                    }
                }
            }

            if (trigger.Actions != null)
            {
                foreach (var act in trigger.Actions)
                {
                    if (Normalize(act.Type) != "set_flag")
                        continue;
                    string raw = string.IsNullOrWhiteSpace(act.EntityId) ? act.Value ?? string.Empty : act.EntityId;
                    raw = raw.Trim();
                    if (string.IsNullOrEmpty(raw))
                        continue;
                    if (bool.TryParse(raw, out _))
                        continue;
                    TryAddFlagKey(raw, keys);
                }
            }
        }
    }

    private static void TryAddFlagKey(string name, HashSet<string> keys)
    {
        // Numbers are stored in canonical form, so "007" and "+7" both become "7".
        if (TryParseInt(name, out int n) && n > 0)
        {
            keys.Add(n.ToString(CultureInfo.InvariantCulture));
            return;
        }

        // Zero and negative numbers are dropped here rather than kept as names.
        if (!int.TryParse(name, out _))
            keys.Add(name);
    }

    private static bool TryParseInt(string text, out int value)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static string Normalize(string value)
    {
        // Makes type matching ignore case, padding and spaces: " Set Flag " becomes "set_flag".
        return (value ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
    }
}
