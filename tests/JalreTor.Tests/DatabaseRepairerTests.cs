/*
 * Checks DatabaseRepairer.RepairAsync on databases that TestDatabase builds from a template in a
 * folder of their own, then reads the results back with TestDatabase.Rows. CreateVersion19Database
 * seeds rows that clash: keys that differ only in case, a group list that points at a clashing
 * group, and activities that span two days. The cases cover a full repair with merges and rebuilt
 * sequences, a version-22 table, refusal and cancellation that leave the file as it was, a damaged
 * page, and an encrypted file.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalreTor.DatabaseRepair;
using JalreTor.Log;
using Xunit;

namespace JalreTor.Tests
{
    public class DatabaseRepairerTests
    {
        /// <summary>
        /// The native error of a missing or wrong password, the same number the SqlCeException stub
        /// names InvalidPassword; the encrypted-file case compares NativeError with it.
        /// </summary>
        private const int InvalidPassword = 25140;

        /// <summary>
        /// Called as DatabaseRepairViewModel calls it.
        /// </summary>
        private static Task Repair(TestDatabase database, string password = null, ILog log = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A new repairer for each call, with a fresh LogViewModel when no log is given, so
            // that only the cancellation case needs its own ILog.
            return new DatabaseRepairer(database.Path, log ?? new LogViewModel(), password).RepairAsync(cancellationToken);
        }

        private static TestDatabase CreateVersion19Database()
        {
            var database = TestDatabase.FromTemplate(19);
            // Name and value pairs. After repair, Server drops from 7 to 1, its highest id, while
            // DayStartShift and GroupStatistics keep 6 and 12.
            database.Sequences("DayStartShift", 6, "Server", 7, "GroupStatistics", 12);
            database.Insert("Timeline", new { TimelineId = 1, TypeName = "CyveTor/Tags", SourceTypeName = "CyveTor/Local", UpdatedTimestamp = 10 });
            database.Insert("Timeline", new { TimelineId = 2, TypeName = "CyveTor/Applications", SourceTypeName = "CyveTor/Local", UpdatedTimestamp = 11 });
            database.Insert("Server", new { ServerId = 1 });
            database.Insert("TimelineShare", new { TimelineShareId = 1 });
            database.Insert("Folder", new { FolderId = 1, TimelineId = 1, DisplayName = "Projects", Key = "projects", UpdatedTimestamp = 12 });
            database.Insert("Group", new { GroupId = 1, TimelineId = 1, DisplayName = "Work", Key = "work", UpdatedTimestamp = 20 });
            // Its key differs from group 1's only in case, and its timestamp is the highest of all.
            database.Insert("Group", new { GroupId = 2, TimelineId = 1, DisplayName = "Work 2", Key = "WORK", UpdatedTimestamp = 90 });
            // Same key as group 1 but on timeline 2, so it is expected to stay apart.
            database.Insert("Group", new { GroupId = 3, TimelineId = 2, DisplayName = "Work", Key = "work", UpdatedTimestamp = 21 });
            database.Insert("Group", new { GroupId = 4, TimelineId = 1, DisplayName = "Home", Key = "home", FolderId = 1, UpdatedTimestamp = 22 });
            database.Insert("GroupList", new { GroupListId = 1, TimelineId = 1, Key = "work|home", UpdatedTimestamp = 30 });
            // Its key differs from list 1's only in case, so list 2 is merged into list 1.
            database.Insert("GroupList", new { GroupListId = 2, TimelineId = 1, Key = "WORK|HOME", UpdatedTimestamp = 31 });
            database.Insert("GroupListItem", new { GroupListItemId = 1, GroupListId = 1, GroupId = 1, DisplayOrder = 1 });
            database.Insert("GroupListItem", new { GroupListItemId = 2, GroupListId = 1, GroupId = 4, DisplayOrder = 2 });
            // Item 3 belongs to list 2 and points at group 2, both of which are merged away, so
            // this item is expected to disappear.
            database.Insert("GroupListItem", new { GroupListItemId = 3, GroupListId = 2, GroupId = 2, DisplayOrder = 1 });
            // Points at group 2 from list 1, so after the merge it is expected to read group 1, as
            // in "4|1|1|3".
            database.Insert("GroupListItem", new { GroupListItemId = 4, GroupListId = 1, GroupId = 2, DisplayOrder = 3 });
            // Activity 1 runs across midnight, from day 100 into day 101.
            database.Insert("Activity", new { ActivityId = 1, TimelineId = 1, GroupListId = 2, StartLocalDate = 100, EndLocalDate = 101, UpdatedTimestamp = 40 });
            // Same timeline and day as activity 1 but an older timestamp (35 against 40), so day
            // 100 of timeline 1 keeps 40 in ActivityUpdatedDate.
            database.Insert("Activity", new { ActivityId = 2, TimelineId = 1, GroupId = 1, StartLocalDate = 100, EndLocalDate = 100, UpdatedTimestamp = 35 });
            database.Insert("Activity", new { ActivityId = 3, TimelineId = 2, GroupId = 3, StartLocalDate = 100, EndLocalDate = 100, UpdatedTimestamp = 41 });
            // With group 2's 90 merged away, 50 is the highest timestamp left, and it becomes the
            // Timestamp sequence.
            database.Insert("DeletedEntity", new { DeletedEntityId = 1, DeletedTimestamp = 50 });
            return database;
        }

        [Fact]
        public async Task RepairAsync_CopiesVersion19DatabaseIntoTemplate_MergesConflictsAndRebuildsSequences()
        {
            var database = CreateVersion19Database();
            // Read before the repair so the backup can be compared byte for byte.
            byte[] original = File.ReadAllBytes(database.Path);

            await Repair(database);

            Assert.Equal(original, File.ReadAllBytes(Path.Combine(database.Directory, "Temp", "CyveTor.sdf.bak")));
            Assert.Equal(new[] { "19" }, database.Rows("select DatabaseVersionId from DatabaseVersion"));
            Assert.Equal(new[] { "1", "2" }, database.Rows("select TimelineId from Timeline order by 1"));
            Assert.Equal(new[] { "1|Projects" }, database.Rows("select FolderId, DisplayName from Folder"));
            // Group 2 and list 2 are merged into group 1 and list 1; group 3 is of another timeline.
            Assert.Equal(new[] { "1|work", "3|work", "4|home" }, database.Rows("select GroupId, [Key] from [Group] order by 1"));
            Assert.Equal(new[] { "1|work|home" }, database.Rows("select GroupListId, [Key] from GroupList"));
            Assert.Equal(new[] { "1|1|1|1", "2|1|4|2", "4|1|1|3" }, database.Rows("select GroupListItemId, GroupListId, GroupId, DisplayOrder from GroupListItem order by 1"));
            // A NULL shows as an empty field: activity 1 now uses list 1 instead of list 2, and
            // activity 2 keeps group 1.
            Assert.Equal(new[] { "1|1||1", "2|1|1|", "3|2|3|" }, database.Rows("select ActivityId, TimelineId, GroupId, GroupListId from Activity order by 1"));
            // The merged group's timestamp (90) no longer counts.
            Assert.Equal(new[]
                         {
                             "Activity|3", "DayStartShift|6", "DeletedEntity|1", "Folder|1", "Group|4", "GroupList|1", "GroupListItem|4", "GroupStatistics|12",
                             "GroupStatisticsGroup|0", "Server|1", "Statistics|0", "StatisticsCache|0", "StatisticsGroup|0", "Timeline|2", "TimelineShare|1",
                             "Timestamp|50", "TopStatistics|0"
                         }, database.Rows("select Name, CurrentValue from Sequence order by Name"));
            // One row per timeline and date an activity touches, with the highest timestamp among
            // them: timeline 1 gets day 100 (40 beats 35) and day 101 (activity 1 only), and
            // timeline 2 gets day 100 with 41.
            Assert.Equal(new[] { "1|100|40", "1|101|40", "2|100|41" }, database.Rows("select TimelineId, Date, UpdatedTimestamp from ActivityUpdatedDate order by 1, 2"));
        }

        [Fact]
        public async Task RepairAsync_Version22_CopiesDocumentTableWithItsSequenceAndTimestamp()
        {
            // Versions 20 and up get the version-22 template, which has the Document table.
            var database = TestDatabase.FromTemplate(22);
            database.Insert("Document", new { DocumentId = 5, UpdatedTimestamp = 60 });

            await Repair(database);

            Assert.Equal(new[] { "5|60" }, database.Rows("select DocumentId, UpdatedTimestamp from Document"));
            // Both sequences follow the copied row: the highest id 5 and the timestamp 60.
            Assert.Equal(new[] { "Document|5", "Timestamp|60" }, database.Rows("select Name, CurrentValue from Sequence where Name in ('Document', 'Timestamp') order by Name"));
        }

        [Fact]
        public async Task RepairAsync_UnsupportedVersionOrCancellation_LeavesTheFileAsItWas()
        {
            // FromTemplate copies the version-19 template for any version under 20, so only the
            // DatabaseVersion row says 16.
            var unsupported = TestDatabase.FromTemplate(16);
            byte[] unsupportedOriginal = File.ReadAllBytes(unsupported.Path);

            var exception = await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Repair(unsupported));

            Assert.Contains("Database version not supported", exception.Message);
            Assert.Equal(unsupportedOriginal, File.ReadAllBytes(unsupported.Path));

            var database = CreateVersion19Database();
            byte[] original = File.ReadAllBytes(database.Path);
            var cancellationTokenSource = new CancellationTokenSource();

            // Cancelled as the Cancel button does, while the copy runs.
            Task task = Repair(database, log: new CancelOnLogEntry("Copying table Activity", cancellationTokenSource), cancellationToken: cancellationTokenSource.Token);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
            // The task has to end Canceled, not Faulted, so the cancellation must surface as an
            // OperationCanceledException.
            Assert.True(task.IsCanceled);
            Assert.Equal(original, File.ReadAllBytes(database.Path));
            // The Temp folder must exist, because Directory.GetFiles throws when it does not, yet
            // it must hold no files: no backup or copy is left behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(database.Directory, "Temp")));
        }

        [Fact]
        public async Task RepairAsync_DamagedPage_RepairsTheFileKeepingTheReadableRows()
        {
            var database = TestDatabase.FromTemplate(19);
            string textData = new string('x', 300);
            // 400 rows of 300 characters each fill many pages, so losing one page loses only some
            // of them.
            for (int i = 1; i <= 400; i++)
                database.Insert("Activity", new { ActivityId = i, TimelineId = 1, StartLocalDate = 100, EndLocalDate = 100, TextData = textData, UpdatedTimestamp = i });
            // The activities fill the last pages of the file: one of them is damaged.
            using (var file = new FileStream(database.Path, FileMode.Open))
            {
                // Zeroes the 4096 bytes that start two pages before the end, leaving the last page
                // intact.
                file.Position = file.Length - 2 * 4096;
                file.Write(new byte[4096], 0, 4096);
            }

            await Repair(database);

            // The backup is the damaged file as it was, and opening it fails with 25017, the
            // number the SqlCeException stub names DatabaseCorrupted.
            var damaged = Assert.Throws<SqlCeException>(() => new SqlCeConnection(new SqlCeConnectionStringBuilder { DataSource = Path.Combine(database.Directory, "Temp", "CyveTor.sdf.bak") }.ConnectionString).Open());
            Assert.Equal(25017, damaged.NativeError);
            string[] activities = database.Rows("select ActivityId, TextData from Activity order by 1");
            // At least one row is lost with the zeroed page, and at least 300 of the 400 are kept.
            Assert.InRange(activities.Length, 300, 399);
            Assert.All(activities, a => Assert.EndsWith("|" + textData, a));
            // The rows on the page after the damaged one are kept too.
            Assert.Equal("400|" + textData, activities.Last());
            Assert.Equal(new[] { "19" }, database.Rows("select DatabaseVersionId from DatabaseVersion"));
        }

        [Fact]
        public async Task RepairAsync_EncryptedFile_FailsWithoutThePasswordAndRepairsWithIt()
        {
            var database = CreateVersion19Database();
            string encryptedPath = database.Path + ".encrypted";
            // Compact writes a copy encrypted with the password, which then takes the place of the
            // plain file.
            new SqlCeEngine(database.ConnectionString()).Compact(new SqlCeConnectionStringBuilder { DataSource = encryptedPath, Password = "secret" }.ConnectionString);
            File.Delete(database.Path);
            File.Move(encryptedPath, database.Path);

            // The error on which DatabaseRepairViewModel asks for the password.
            Task withoutPassword = Repair(database);
            await Assert.ThrowsAsync<SqlCeException>(() => withoutPassword);
            // Task.Exception is an AggregateException, so the SqlCeException is its
            // InnerException.
            Assert.Equal(InvalidPassword, ((SqlCeException)withoutPassword.Exception.InnerException).NativeError);

            await Repair(database, "secret");

            // The repaired file is still encrypted: reading it without the password fails the same
            // way.
            Assert.Equal(InvalidPassword, Assert.Throws<SqlCeException>(() => database.Rows("select * from Activity")).NativeError);
            database.Password = "secret";
            Assert.Equal(new[] { "1", "2", "3" }, database.Rows("select ActivityId from Activity order by 1"));
            // Group 2 is merged as in the unencrypted case, so only groups 1, 3 and 4 remain.
            Assert.Equal(new[] { "1", "3", "4" }, database.Rows("select GroupId from [Group] order by 1"));
        }

        /// <summary>
        /// Cancels when the repair logs the given line.
        /// </summary>
        private sealed class CancelOnLogEntry : ILog
        {
            private readonly string _entry;
            private readonly CancellationTokenSource _cancellationTokenSource;

            public CancelOnLogEntry(string entry, CancellationTokenSource cancellationTokenSource)
            {
                _entry = entry;
                _cancellationTokenSource = cancellationTokenSource;
            }

            public void Add(string format, params object[] args)
            {
                // Compares the whole formatted line, so only an exact match cancels; Update and
                // Clear never cancel.
                if (string.Format(format, args) == _entry)
                    _cancellationTokenSource.Cancel();
            }

            public void Update(string format, params object[] args)
            {
            }

            public void Clear()
            {
            }
        }
    }
}
