/*
 * Tests SnapshotMerge.Merge on parsed backups. The tests check which copy of a same-id item
 * survives, that items on one side are kept, and that items without an id are dropped. They also
 * check that task-tag links follow the winning task, and how featureSettings and version combine.
 * Backup parses JSON text. Title finds one item by id in a named array and throws if the item is
 * absent or repeated.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Taskly.Windows.Tests;

public class SnapshotMergeTests
{
    static JsonObject Backup(string json) => JsonNode.Parse(json)!.AsObject();

    static string? Title(JsonObject backup, string array, string id) =>
        backup[array]!.AsArray().OfType<JsonObject>().Single(item => item["id"]!.ToString() == id)["title"]?.ToString();

    [Fact]
    public void NewestOfTheTimeFieldsWinsPerItem()
    {
        // Trace: "edited" local 200 beats remote 100. For "deleted", remote deletedAt 400 beats
        // local updatedAt 300, so a deletion time counts. Routine r's remote editedAt 150 beats
        // local createdAt 100, so the newest of the time fields decides, not one fixed field.
        var local = Backup("""
            {"tasks": [{"id": "edited", "title": "local", "updatedAt": 200}, {"id": "deleted", "title": "local", "updatedAt": 300}],
             "routines": [{"id": "r", "title": "local", "createdAt": 100}]}
            """);
        var remote = Backup("""
            {"tasks": [{"id": "edited", "title": "remote", "updatedAt": 100}, {"id": "deleted", "title": "remote", "updatedAt": 100, "deletedAt": 400}],
             "routines": [{"id": "r", "title": "remote", "createdAt": 50, "editedAt": 150}]}
            """);

        var merged = SnapshotMerge.Merge(local, remote);

        Assert.Equal("local", Title(merged, "tasks", "edited"));
        Assert.Equal("remote", Title(merged, "tasks", "deleted"));
        Assert.Equal("remote", Title(merged, "routines", "r"));
    }

    [Fact]
    public void OnATimeTieTheHigherSyncVersionWinsForTasksOnly()
    {
        // Both copies have time 100. For the task, remote syncVersion 3 beats local 2. For the
        // category, the tie keeps the local copy despite the higher remote syncVersion.
        var local = Backup("""
            {"tasks": [{"id": "t", "title": "local", "updatedAt": 100, "syncVersion": 2}],
             "categories": [{"id": "c", "title": "local", "updatedAt": 100, "syncVersion": 2}]}
            """);
        var remote = Backup("""
            {"tasks": [{"id": "t", "title": "remote", "updatedAt": 100, "syncVersion": 3}],
             "categories": [{"id": "c", "title": "remote", "updatedAt": 100, "syncVersion": 3}]}
            """);

        var merged = SnapshotMerge.Merge(local, remote);

        Assert.Equal("remote", Title(merged, "tasks", "t"));
        Assert.Equal("local", Title(merged, "categories", "c"));
    }

    [Fact]
    public void ItemsOnOneSideAreKeptAndItemsWithoutIdDropped()
    {
        // The local task with no id and the remote task with an empty id must both be missing from
        // the result.
        var local = Backup("""{"tasks": [{"id": "mine", "title": "local"}, {"title": "no id"}], "tags": [{"id": "a", "title": "local tag"}]}""");
        var remote = Backup("""{"tasks": [{"id": "theirs", "title": "remote"}, {"id": "", "title": "empty id"}]}""");

        var merged = SnapshotMerge.Merge(local, remote);

        // The comparison is a sequence, so order matters: the remote-only item comes before the
        // local-only one.
        Assert.Equal(["theirs", "mine"], merged["tasks"]!.AsArray().Select(task => task!["id"]!.ToString()));
        Assert.Equal("local tag", Title(merged, "tags", "a"));
    }

    [Fact]
    public void TaskTagsFollowTheCopyOfTheirTaskThatWon()
    {
        // localWins's duplicated local link l1 must appear once. Remote's r1 goes with the losing
        // copy. For remoteWins only r2 survives. Order() makes the check independent of link
        // order.
        var local = Backup("""
            {"tasks": [{"id": "localWins", "updatedAt": 200}, {"id": "remoteWins", "updatedAt": 100}],
             "taskTags": [{"taskId": "localWins", "tagId": "l1"}, {"taskId": "localWins", "tagId": "l1"}, {"taskId": "remoteWins", "tagId": "l2"}]}
            """);
        var remote = Backup("""
            {"tasks": [{"id": "localWins", "updatedAt": 100}, {"id": "remoteWins", "updatedAt": 200}],
             "taskTags": [{"taskId": "localWins", "tagId": "r1"}, {"taskId": "remoteWins", "tagId": "r2"}]}
            """);

        var merged = SnapshotMerge.Merge(local, remote);

        var links = merged["taskTags"]!.AsArray().Select(link => $"{link!["taskId"]}:{link["tagId"]}").Order();
        Assert.Equal(["localWins:l1", "remoteWins:r2"], links);
    }

    [Fact]
    public void FeatureSettingsComeFromLocalAndVersionIsTheHigher()
    {
        // featureSettings come from local even though remote differs. The version is the higher of
        // the two. A side with no version still yields the other side's 4.
        var local = Backup("""{"version": 3, "featureSettings": {"focusSessionsEnabled": false}}""");
        var remote = Backup("""{"version": 2, "featureSettings": {"focusSessionsEnabled": true}}""");

        var merged = SnapshotMerge.Merge(local, remote);

        Assert.False(merged["featureSettings"]!["focusSessionsEnabled"]!.GetValue<bool>());
        Assert.Equal(3, merged["version"]!.GetValue<long>());
        Assert.Equal(4, SnapshotMerge.Merge(Backup("{}"), Backup("""{"version": 4}"""))["version"]!.GetValue<long>());
    }
}
