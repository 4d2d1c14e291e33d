/*
 * Merges a local and a remote backup document record by record. The result starts as a copy of the
 * remote document, so any top-level field not handled here keeps its remote value. Tasks and the
 * listed arrays are matched by id, and each id keeps whichever side has the newer timestamp.
 * Task-tag links then follow the side whose task won. Local featureSettings, when present, replace
 * the remote ones.
 */
using System.Text.Json.Nodes;

namespace Taskly.Windows;

internal static class SnapshotMerge
{
    /// <summary>
    /// These arrays are merged by id on timestamps alone, without the syncVersion tiebreak that
    /// tasks use.
    /// </summary>
    private static readonly string[] GenericArrays =
    {
        "categories", "tags", "comments", "timeEntries", "focusSessions",
        "routines", "achievements", "attachments", "history", "timeBlocks"
    };

    /// <summary>
    /// Score takes the largest of these, so a newer deletedAt or completedAt counts as a newer edit
    /// just as updatedAt does.
    /// </summary>
    private static readonly string[] TimeFields = { "updatedAt", "editedAt", "deletedAt", "completedAt", "archivedAt", "endedAt", "unlockedAt", "createdAt", "startedAt" };

    public static JsonObject Merge(JsonObject local, JsonObject remote)
    {
        var result = (JsonObject)remote.DeepClone();
        result["format"] = "taskly-backup";
        // Takes the larger of the two versions; a missing or non-numeric version counts as 2.
        result["version"] = Math.Max(Number(local, "version", 2), Number(remote, "version", 2));
        result["exportedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The winners map records, for each task id, whether the local side won; MergeTaskTags
        // needs it.
        var (tasks, winners) = MergeArray(local["tasks"] as JsonArray, remote["tasks"] as JsonArray, true);
        result["tasks"] = tasks;
        foreach (var field in GenericArrays)
            result[field] = MergeArray(local[field] as JsonArray, remote[field] as JsonArray, false).Items;
        result["taskTags"] = MergeTaskTags(local["taskTags"] as JsonArray, remote["taskTags"] as JsonArray, winners);
        if (local["featureSettings"] is JsonNode settings)
            result["featureSettings"] = settings.DeepClone();
        return result;
    }

    private static (JsonArray Items, Dictionary<string, bool> Winners) MergeArray(JsonArray? localArray, JsonArray? remoteArray, bool isTask)
    {
        var local = ById(localArray);
        var remote = ById(remoteArray);
        var winners = new Dictionary<string, bool>();
        var merged = new JsonArray();
        // Output order is remote ids in remote order, then ids found only locally. An id that
        // appears twice in one array keeps its last entry, because ById overwrites.
        foreach (var id in remote.Keys.Concat(local.Keys).Distinct())
        {
            local.TryGetValue(id, out var left);
            remote.TryGetValue(id, out var right);
            // An id found on only one side takes that side. Each id comes from one of the two
            // maps, so the chosen record is never null.
            bool preferLocal = PreferLocal(left, right, isTask);
            winners[id] = preferLocal;
            merged.Add((preferLocal ? left! : right!).DeepClone());
        }
        return (merged, winners);
    }

    private static JsonArray MergeTaskTags(JsonArray? localRefs, JsonArray? remoteRefs, Dictionary<string, bool> taskWinnerIsLocal)
    {
        var local = ByTask(localRefs);
        var remote = ByTask(remoteRefs);
        var merged = new JsonArray();
        // Ids from winners are included, so a task whose winning side has no tag links ends up
        // with none. Links for a task id not in winners fall back to the remote side, since the
        // lookup returns false.
        foreach (var taskId in remote.Keys.Concat(local.Keys).Concat(taskWinnerIsLocal.Keys).Distinct())
        {
            var refs = taskWinnerIsLocal.GetValueOrDefault(taskId)
                ? local.GetValueOrDefault(taskId)
                : remote.GetValueOrDefault(taskId);
            var seen = new HashSet<string>();
            foreach (var item in refs ?? [])
            {
                // Duplicate links within one task are dropped by their taskId:tagId pair.
                var key = $"{item["taskId"]}:{item["tagId"]}";
                if (seen.Add(key)) merged.Add(item.DeepClone());
            }
        }
        return merged;
    }

    private static bool PreferLocal(JsonObject? local, JsonObject? remote, bool isTask)
    {
        if (remote is null) return true;
        if (local is null) return false;
        var (localTime, localVersion) = Score(local, isTask);
        var (remoteTime, remoteVersion) = Score(remote, isTask);
        // Ties on time go to the higher syncVersion, and a full tie goes to local: times of 1000
        // on both sides with versions 3 and 2 pick local.
        return localTime > remoteTime || (localTime == remoteTime && localVersion >= remoteVersion);
    }

    private static (long Time, long Version) Score(JsonObject item, bool isTask)
    {
        // Missing or non-numeric fields count as 0, so a record with no timestamps scores 0.
        var time = TimeFields.Max(field => Number(item, field));
        var version = isTask ? Number(item, "syncVersion") : 0;
        return (time, version);
    }

    private static Dictionary<string, JsonObject> ById(JsonArray? array)
    {
        var result = new Dictionary<string, JsonObject>();
        foreach (var item in array?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var id = item["id"]?.ToString();
            if (!string.IsNullOrEmpty(id)) result[id] = item;
        }
        return result;
    }

    private static Dictionary<string, List<JsonObject>> ByTask(JsonArray? refs)
    {
        var result = new Dictionary<string, List<JsonObject>>();
        foreach (var item in refs?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var taskId = item["taskId"]?.ToString();
            var tagId = item["tagId"]?.ToString();
            if (string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(tagId)) continue;
            if (!result.TryGetValue(taskId, out var list)) result[taskId] = list = [];
            list.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Parses the value's text, so both the number 42 and the string "42" read as 42; "1.5" or null
    /// gives the fallback.
    /// </summary>
    private static long Number(JsonObject item, string key, long fallback = 0)
        => long.TryParse(item[key]?.ToString(), out var value) ? value : fallback;
}
