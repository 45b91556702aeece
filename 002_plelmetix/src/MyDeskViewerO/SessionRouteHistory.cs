/*
 * Keeps an in-memory set of target keys. It is loaded once from a JSON string array in preferences
 * and written back in full, sorted ordinally, whenever a key is marked. SyncRoot serialises the
 * loading and the writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace pl.elmetix.MyDeskViewerO;

/// <summary>
/// Records targets that have successfully used a direct route, persisted in preferences.
/// </summary>
internal static class SessionRouteHistory
{
    const string PreferenceKey = "direct-route-targets-v1";
    static readonly System.Threading.Lock SyncRoot = new();
    static HashSet<string>? _knownDirectTargets;

    public static void MarkKnownDirect(string targetKey)
    {
        if (string.IsNullOrWhiteSpace(targetKey))
            return;
        lock (SyncRoot)
        {
            EnsureLoaded();
            _knownDirectTargets!.Add(targetKey);
            // The set is rewritten even when the key was already present. The ordinal sort keeps
            // the stored text stable.
            Preferences.Set(PreferenceKey, JsonSerializer.Serialize(_knownDirectTargets.OrderBy(x => x, StringComparer.Ordinal).ToArray()));
        }
    }

    static void EnsureLoaded()
    {
        if (_knownDirectTargets != null)
            return;
        var text = Preferences.Get(PreferenceKey, "[]");
        var values = JsonSerializer.Deserialize<string[]>(text) ?? [];
        // Stored entries are trimmed and blank ones dropped. A missing preference reads as "[]",
        // which gives an empty set.
        _knownDirectTargets = new HashSet<string>(values.Select(x => x.Trim()).Where(x => x.Length != 0), StringComparer.Ordinal);
    }
}
