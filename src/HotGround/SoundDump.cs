/*
 * Writes three CSV files describing every loaded SFX_Instance, AudioSource and AudioClip when the
 * debug hotkey is pressed. Tick is polled and only calls Dump on the frame the key goes down. Dump
 * first runs FindUsers, which scans every MonoBehaviour's fields by reflection and returns two
 * maps: SFX_Instance to the fields that reference it, and AudioClip to the AudioSources that hold
 * it. It then fills one StringBuilder in turn for each table, writing a file after each. An
 * instance or clip whose usage columns are empty is referenced by nothing that was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DontTouchTheGround.HotGround;

/// <summary>
///     いま読み込まれているピークの音素材を、SFX_Instanceを起点に一覧にして
///     BepInEx/DontTouchTheGround_SoundDump/ にCSVで書き出す（デバッグツール）。
///     どこからも使われていないSFX_Instance・AudioClipを見つけるのに使う。
/// </summary>
internal static class SoundDump
{
    public static void Tick()
    {
        var keyboard = Keyboard.current;
        // Every check must pass. A missing keyboard device or a hotkey set to Key.None turns the
        // dump off, and wasPressedThisFrame makes it fire once per press rather than every frame
        // the key is held.
        if (!Plugin.DebugToolsActive || keyboard == null
            || Plugin.SoundDumpKey.Value == Key.None || !keyboard[Plugin.SoundDumpKey.Value].wasPressedThisFrame)
            return;
        // Any failure during the dump is logged with the full exception and swallowed, so the
        // caller of Tick keeps running.
        try
        {
            Dump();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[SoundDump] 書き出せませんでした: {e}");
        }
    }

    private static void Dump()
    {
        var folder = Path.Combine(Paths.BepInExRootPath, "DontTouchTheGround_SoundDump");
        // Creating a directory that already exists does nothing, and each dump overwrites the
        // three files.
        Directory.CreateDirectory(folder);

        var users = FindUsers(out var clipUsers);
        // FindObjectsOfTypeAll also returns assets and inactive objects that are not in any scene.
        // Sorting by name keeps the row order stable between dumps.
        var instances = Resources.FindObjectsOfTypeAll<SFX_Instance>()
            .OrderBy(s => s.name).ToArray();

        // ----- SFX_Instance -----
        var csv = new StringBuilder();
        Row(csv, "name", "clips", "clip_lengths_s", "volume", "pitch", "spatial_blend", "range", "used_by_count", "used_by");
        foreach (var s in instances)
        {
            // A null clips array counts as empty. Null entries still get a cell ("(null)", length
            // "-"), so the names and lengths columns stay aligned by position.
            var clips = s.clips ?? Array.Empty<AudioClip>();
            // An instance that no field references gets used_by_count 0, which is how unused
            // instances show up.
            var by = users.TryGetValue(s, out var list) ? list : new List<string>();
            var settings = s.settings;
            Row(csv, s.name,
                string.Join(" ; ", clips.Select(c => c != null ? c.name : "(null)")),
                string.Join(" ; ", clips.Select(c => c != null ? c.length.ToString("F2") : "-")),
                settings != null ? settings.volume.ToString("F2") : "",
                settings != null ? settings.pitch.ToString("F2") : "",
                settings != null ? settings.spatialBlend.ToString("F2") : "",
                settings != null ? settings.range.ToString("F0") : "",
                by.Count.ToString(), string.Join(" | ", by));
        }
        // The same builder is cleared and reused for each table, so every Write must come before
        // the next Clear.
        Write(folder, "sfx_instances.csv", csv);

        // ----- AudioSource -----
        csv.Clear();
        Row(csv, "object_path", "scene", "clip", "clip_length_s", "loop", "play_on_awake", "volume", "spatial_blend", "playing_now");
        // Sorted by full hierarchy path. HierarchyPath is computed again for each row's first cell.
        foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>().OrderBy(s => HierarchyPath(s.transform)))
        {
            var c = s.clip;
            Row(csv, HierarchyPath(s.transform), SceneName(s.gameObject), c != null ? c.name : "", c != null ? c.length.ToString("F2") : "",
                s.loop.ToString(), s.playOnAwake.ToString(), s.volume.ToString("F2"), s.spatialBlend.ToString("F2"), s.isPlaying.ToString());
        }
        Write(folder, "audio_sources.csv", csv);

        // ----- 音ファイルそのもの -----
        csv.Clear();
        Row(csv, "clip", "length_s", "used_by_sfx_instances", "used_by_audio_sources");
        // This maps each clip to the names of the instances that list it. An instance that lists
        // the same clip twice adds its name twice.
        var clipOwners = new Dictionary<AudioClip, List<string>>();
        foreach (var s in instances)
            foreach (var clip in s.clips ?? Array.Empty<AudioClip>())
            {
                if (clip == null) continue;
                if (!clipOwners.TryGetValue(clip, out var owners)) clipOwners[clip] = owners = new List<string>();
                owners.Add(s.name);
            }
        // Every loaded clip is listed, including clips nothing uses. Both usage columns are empty
        // for those.
        var allClips = Resources.FindObjectsOfTypeAll<AudioClip>().OrderBy(c => c.name).ToArray();
        foreach (var c in allClips)
            Row(csv, c.name, c.length.ToString("F2"),
                clipOwners.TryGetValue(c, out var owners) ? string.Join(" | ", owners) : "",
                clipUsers.TryGetValue(c, out var sources) ? string.Join(" | ", sources) : "");
        Write(folder, "audio_clips.csv", csv);

        // The AudioSource count is queried again here rather than reused from the earlier loop.
        Plugin.Log.LogInfo($"[SoundDump] 書き出しました: {folder} " +
                           $"(SFX_Instance {instances.Length}個, AudioSource {Resources.FindObjectsOfTypeAll<AudioSource>().Length}個, " +
                           $"AudioClip {allClips.Length}個)");
    }

    /// <summary>SFX_Instanceを参照しているフィールドの一覧（AudioClipを使っているAudioSourceも返す）</summary>
    private static Dictionary<SFX_Instance, List<string>> FindUsers(out Dictionary<AudioClip, List<string>> clipUsers)
    {
        var usersOf = new Dictionary<SFX_Instance, List<string>>();
        // Caches the matching fields per concrete type, so the reflection scan runs once per type
        // rather than once per behaviour.
        var fieldsOfType = new Dictionary<Type, FieldInfo[]>();

        foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
        {
            if (behaviour == null) continue;
            var type = behaviour.GetType();
            if (!fieldsOfType.TryGetValue(type, out var fields))
            {
                // Matches fields of type SFX_Instance or a subclass, and any collection type
                // assignable to IEnumerable<SFX_Instance>, such as SFX_Instance[] or
                // List<SFX_Instance>.
                fields = AllFields(type)
                    .Where(f => typeof(SFX_Instance).IsAssignableFrom(f.FieldType)
                                || typeof(IEnumerable<SFX_Instance>).IsAssignableFrom(f.FieldType))
                    .ToArray();
                fieldsOfType[type] = fields;
            }

            foreach (var field in fields)
            {
                object value;
                // A field whose read throws is skipped instead of aborting the whole scan.
                try { value = field.GetValue(behaviour); } catch { continue; }
                // A null field value matches neither typed pattern and falls through to the empty
                // array.
                var referenced = value switch
                {
                    SFX_Instance one => new[] { one },
                    IEnumerable<SFX_Instance> many => many,
                    _ => Array.Empty<SFX_Instance>(),
                };
                // The label combines type, field, hierarchy path, scene and, for SFX_PlayOneShot,
                // its play flags. Because of the Contains check below, the same label is stored
                // once per instance, even when a collection field repeats that instance.
                var who = $"{type.Name}.{field.Name} @ {HierarchyPath(behaviour.transform)} [{SceneName(behaviour.gameObject)}]{PlayFlags(behaviour)}";
                foreach (var sfx in referenced)
                {
                    if (sfx == null) continue;
                    if (!usersOf.TryGetValue(sfx, out var list)) usersOf[sfx] = list = new List<string>();
                    if (!list.Contains(who)) list.Add(who);
                }
            }
        }

        clipUsers = new Dictionary<AudioClip, List<string>>();
        // Unlike usersOf, these lists are not deduplicated, but each source is visited only once.
        foreach (var source in Resources.FindObjectsOfTypeAll<AudioSource>())
        {
            if (source.clip == null) continue;
            if (!clipUsers.TryGetValue(source.clip, out var list)) clipUsers[source.clip] = list = new List<string>();
            list.Add($"{HierarchyPath(source.transform)} [{SceneName(source.gameObject)}]");
        }
        return usersOf;
    }

    /// <summary>SFX_PlayOneShotなら再生の条件(playOnStart/playOnEnable)を追記する</summary>
    private static string PlayFlags(MonoBehaviour behaviour)
    {
        if (behaviour is SFX_PlayOneShot oneShot)
        {
            var modes = new List<string>();
            if (oneShot.playOnStart) modes.Add("playOnStart");
            if (oneShot.playOnEnable) modes.Add("playOnEnable");
            // If neither flag is set, the text " (呼ばれたときだけ)" marks a one-shot that plays only when
            // it is called.
            return modes.Count > 0 ? " (" + string.Join(",", modes) + ")" : " (呼ばれたときだけ)";
        }
        return string.Empty;
    }

    private static IEnumerable<FieldInfo> AllFields(Type type)
    {
        // Walks up the base types and stops before MonoBehaviour. DeclaredOnly returns each
        // level's own fields exactly once, and asking each level separately is what exposes
        // private fields declared on base classes.
        for (Type? t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                yield return f;
    }

    private static string SceneName(GameObject go)
    {
        var scene = go.scene;
        // Prefabs and other assets are not in a loaded scene, so their scene is invalid and they
        // are labelled "prefab/asset".
        return scene.IsValid() ? scene.name : "prefab/asset";
    }

    /// <summary>
    /// Builds a path from the root down. For example, "Mouth" under "Head" under "Player" becomes
    /// "Player/Head/Mouth".
    /// </summary>
    private static string HierarchyPath(Transform t)
    {
        var parts = new List<string>();
        for (Transform? cur = t; cur != null; cur = cur.parent)
            parts.Add(cur.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static void Row(StringBuilder csv, params string[] cells)
    {
        // Every cell is quoted and inner quotes are doubled, so a"b becomes "a""b" and null
        // becomes "". This keeps commas and quotes in names from breaking columns.
        csv.AppendLine(string.Join(",", cells.Select(c => "\"" + (c ?? string.Empty).Replace("\"", "\"\"") + "\"")));
    }

    private static void Write(string folder, string file, StringBuilder csv)
    {
        // UTF8Encoding(true) writes a byte-order mark before the text.
        File.WriteAllText(Path.Combine(folder, file), csv.ToString(), new UTF8Encoding(true));
    }
}
