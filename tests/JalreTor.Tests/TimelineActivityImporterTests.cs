/*
 * Checks TimelineActivityImporter.ImportAsync with a source whose four local timelines have ids 1
 * to 4 and a target whose timelines have ids 11 to 14, each made by TestDatabase. The target's
 * sequences start high (Activity 20, Group 7, Timestamp 100), so the expected new ids and
 * timestamps show how source rows are renumbered into it. The second case checks that an
 * unsupported source and a failure partway through both leave every target table as it was.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalreTor.Log;
using JalreTor.TimelineActivityImport;
using Xunit;

namespace JalreTor.Tests
{
    public class TimelineActivityImporterTests
    {
        /// <summary>
        /// The order matters: timeline i gets id firstTimelineId + i, and a timelineCount of 3
        /// leaves out Documents.
        /// </summary>
        private static readonly string[] LocalTimelineTypeNames = { "CyveTor/Tags", "CyveTor/ComputerUsage", "CyveTor/Applications", "CyveTor/Documents" };

        /// <summary>
        /// Called as TimelineActivityImportViewModel calls it.
        /// </summary>
        private static Task Import(TestDatabase source, TestDatabase target)
        {
            // The token comes from a source that is never cancelled.
            return new TimelineActivityImporter(source.Path, target.Path, new LogViewModel()).ImportAsync(new CancellationTokenSource().Token);
        }

        /// <summary>
        /// The four local timelines, with ids from firstTimelineId on, and the sequences that the
        /// import reads.
        /// </summary>
        private static TestDatabase CreateDatabase(int version, int firstTimelineId, int timelineCount = 4)
        {
            var database = TestDatabase.FromTemplate(version);
            for (int i = 0; i < timelineCount; i++)
                database.Insert("Timeline", new { TimelineId = firstTimelineId + i, TypeName = LocalTimelineTypeNames[i], SourceTypeName = "CyveTor/Local", UpdatedTimestamp = 1 });
            return database;
        }

        private static TestDatabase CreateSource(int version)
        {
            var source = CreateDatabase(version, 1);
            source.Sequences("Activity", 3, "GroupList", 1, "GroupListItem", 2, "Group", 3, "Folder", 1, "Timestamp", 9, "DayStartShift", 0);
            source.Insert("Folder", new { FolderId = 1, TimelineId = 1, DisplayName = "Projects", Color = 5, Key = "projects", UpdatedTimestamp = 1 });
            source.Insert("Group", new { GroupId = 1, TimelineId = 1, DisplayName = "Coding", Color = 1, Key = "coding", DeleteWhenNotUsed = false, SkipColor = false });
            source.Insert("Group", new { GroupId = 2, TimelineId = 1, DisplayName = "Docs", Color = 2, FolderId = 1, Key = "docs", DeleteWhenNotUsed = false, SkipColor = false });
            source.Insert("Group", new { GroupId = 3, TimelineId = 1, DisplayName = "Mail", Color = 3, Key = "mail", DeleteWhenNotUsed = false, SkipColor = false });
            source.Insert("GroupList", new { GroupListId = 1, TimelineId = 1, Key = "docs|mail", DeleteWhenNotUsed = false });
            source.Insert("GroupListItem", new { GroupListItemId = 1, GroupListId = 1, GroupId = 3, DisplayOrder = 9 });
            source.Insert("GroupListItem", new { GroupListItemId = 2, GroupListId = 1, GroupId = 2, DisplayOrder = 5 });
            InsertActivity(source, 1, 1, "a1", 1, null, new DateTime(2024, 1, 10, 10, 0, 0), 1);
            // Across midnight: it touches 11 and 12 January.
            InsertActivity(source, 2, 1, "a2", null, 1, new DateTime(2024, 1, 11, 23, 0, 0), 2);
            InsertActivity(source, 3, 1, "a3", 2, null, new DateTime(2024, 1, 13, 9, 0, 0), 1);
            return source;
        }

        private static void InsertActivity(TestDatabase database, int activityId, int timelineId, string displayName, int? groupId, int? groupListId, DateTime startLocalTime, int hours)
        {
            database.Insert("Activity", new
                                        {
                                            ActivityId = activityId, TimelineId = timelineId, DisplayName = displayName, GroupId = groupId, GroupListId = groupListId,
                                            StartLocalDate = Day(startLocalTime), StartLocalTime = startLocalTime, StartUtcTime = startLocalTime.AddHours(-1),
                                            EndLocalDate = Day(startLocalTime.AddHours(hours)), EndLocalTime = startLocalTime.AddHours(hours), EndUtcTime = startLocalTime.AddHours(hours - 1),
                                            UpdatedTimestamp = 1
                                        });
        }

        private static int Day(DateTime localTime)
        {
            // Days since 1 January 2000: 10 January 2024 is 24 * 365 + 6 leap days + 9 = 8775.
            return (localTime.Date - new DateTime(2000, 1, 1)).Days;
        }

        private static TestDatabase CreateTarget(int version, int timelineCount = 4)
        {
            var target = CreateDatabase(version, 11, timelineCount);
            // Imported rows take ids after these values and the timestamp 101, one above
            // Timestamp's 100.
            target.Sequences("Activity", 20, "GroupList", 3, "GroupListItem", 5, "Group", 7, "Folder", 4, "Timestamp", 100, "DayStartShift", 0);
            target.Insert("Folder", new { FolderId = 4, TimelineId = 11, DisplayName = "Other", Color = 0, Key = "other", UpdatedTimestamp = 50 });
            // Source group 1's key, in another case.
            target.Insert("Group", new { GroupId = 7, TimelineId = 11, DisplayName = "CODING", Color = 1, Key = "CODING", DeleteWhenNotUsed = false, SkipColor = false });
            InsertActivity(target, 20, 11, "existing", 7, null, new DateTime(2024, 1, 10, 8, 0, 0), 1);
            // Day 10 starts with timestamp 50, which the import is expected to raise to 101.
            target.Insert("ActivityUpdatedDate", new { TimelineId = 11, Date = Day(new DateTime(2024, 1, 10)), UpdatedTimestamp = 50 });
            return target;
        }

        [Fact]
        public async Task ImportAsync_ImportsActivitiesWithTheirGroupsListsAndFoldersMappedIntoTheTarget()
        {
            var source = CreateSource(19);
            var target = CreateTarget(22);
            byte[] original = File.ReadAllBytes(target.Path);

            await Import(source, target);

            // The target's file before the import is kept byte for byte as the backup under Temp.
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(target.Directory, "Temp", "CyveTor.sdf.bak")));
            // Group 1 reuses the target's group 7; groups 2 and 3 and the list are new.
            Assert.Equal(new[]
                         {
                             "20|11|existing|7||" + Day(new DateTime(2024, 1, 10)) + "|1",
                             "21|11|a1|7||" + Day(new DateTime(2024, 1, 10)) + "|101",
                             "22|11|a2||4|" + Day(new DateTime(2024, 1, 11)) + "|101",
                             "23|11|a3|8||" + Day(new DateTime(2024, 1, 13)) + "|101"
                         }, target.Rows("select ActivityId, TimelineId, DisplayName, GroupId, GroupListId, StartLocalDate, UpdatedTimestamp from Activity order by 1"));
            // "coding" matches the target's "CODING" regardless of case, so it becomes 7; docs and
            // mail get 8 and 9, and docs now points at the new folder 5.
            Assert.Equal(new[] { "7|CODING|", "8|docs|5", "9|mail|" }, target.Rows("select GroupId, [Key], FolderId from [Group] order by 1"));
            Assert.Equal(new[] { "4|other|50", "5|projects|101" }, target.Rows("select FolderId, [Key], UpdatedTimestamp from Folder order by 1"));
            Assert.Equal(new[] { "4|11|docs|mail|101" }, target.Rows("select GroupListId, TimelineId, [Key], UpdatedTimestamp from GroupList"));
            // Items are renumbered in display order: docs (5) comes before mail (9), so they
            // become items 6 and 7 with orders 1 and 2.
            Assert.Equal(new[] { "6|4|8|1", "7|4|9|2" }, target.Rows("select GroupListItemId, GroupListId, GroupId, DisplayOrder from GroupListItem order by 1"));
            // Each day an imported activity touches gets 101, including 12 January, which only a2
            // reaches across midnight.
            Assert.Equal(new[]
                         {
                             Day(new DateTime(2024, 1, 10)) + "|101", Day(new DateTime(2024, 1, 11)) + "|101", Day(new DateTime(2024, 1, 12)) + "|101",
                             Day(new DateTime(2024, 1, 13)) + "|101"
                         }, target.Rows("select Date, UpdatedTimestamp from ActivityUpdatedDate where TimelineId = 11 order by 1"));
            // Each sequence ends at the last id given out, for example Group 7 + 2 = 9 and
            // GroupListItem 5 + 2 = 7.
            Assert.Equal(new[] { "Activity|23", "DayStartShift|0", "Folder|5", "Group|9", "GroupList|4", "GroupListItem|7", "Timestamp|101" },
                         target.Rows("select Name, CurrentValue from Sequence order by Name"));
        }

        [Fact]
        public async Task ImportAsync_UnsupportedSourceOrFailureInsideTheImport_LeavesTheTargetAsItWas()
        {
            var unsupportedSource = CreateSource(17);
            var target = CreateTarget(19);
            byte[] original = File.ReadAllBytes(target.Path);

            var exception = await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Import(unsupportedSource, target));

            Assert.Contains("Database version not supported", exception.Message);
            Assert.Equal(original, File.ReadAllBytes(target.Path));
            // An unsupported source fails before the Temp folder is even created.
            Assert.False(Directory.Exists(Path.Combine(target.Directory, "Temp")));

            // The Documents timeline is missing: the Tags timeline is imported first, then rolled back.
            var targetWithoutDocuments = CreateTarget(19, 3);
            string[] tables = { "Activity", "[Group]", "GroupList", "GroupListItem", "Folder", "ActivityUpdatedDate", "Sequence" };
            // A snapshot of every table the import writes, ordered by the first column so that it
            // compares row by row.
            string[][] before = Array.ConvertAll(tables, t => targetWithoutDocuments.Rows("select * from " + t + " order by 1"));

            // ThrowsAsync wants exactly the type Exception, not a subclass.
            var failure = await Assert.ThrowsAsync<Exception>(() => Import(CreateSource(19), targetWithoutDocuments));

            Assert.Equal("Timeline not found.", failure.Message);
            // Every table is unchanged, so the rows written for the Tags timeline before the
            // failure were rolled back.
            Assert.Equal(before, Array.ConvertAll(tables, t => targetWithoutDocuments.Rows("select * from " + t + " order by 1")));
        }
    }
}
