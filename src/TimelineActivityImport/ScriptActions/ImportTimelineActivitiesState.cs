/*
 * Holds the shared state for importing one timeline's activities from a source database into a
 * target transaction. The constructor finds the local timeline with the given type name on both
 * sides, counts the source activities, and reads the target's current counters from its Sequence
 * table. The id maps and UpdatedDates start empty and, with the settable Max counters, are public
 * for callers to read and update. Construction fails with an exception if either side has zero or
 * several matching timelines, or if cancellation is requested between steps.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.TimelineActivityImport.ScriptActions
{
    public class ImportTimelineActivitiesState
    {
        /// <summary>
        /// The same query is used for the source and the target, so both sides must have exactly
        /// one timeline with this type name and source type.
        /// </summary>
        private const string EnumerateTimelinesSql = @"select TimelineId from Timeline where TypeName = @TypeName and SourceTypeName = @SourceTypeName";
        /// <summary>
        /// Only timelines with this local source type are matched.
        /// </summary>
        private const string LocalSourceTypeName = "CyveTor/Local";

        public Dictionary<int, int> GroupListIdMap { get; private set; }

        public Dictionary<int, int> GroupIdMap { get; private set; }

        public Dictionary<int, int> FolderIdMap { get; private set; }

        public int MaxActivityId { get; set; }

        public int MaxGroupListId { get; set; }

        public int MaxGroupListItemId { get; set; }

        public int MaxGroupId { get; set; }

        public int MaxFolderId { get; set; }

        public int Timestamp { get; private set; }

        public TimeSpan DayStartShift { get; private set; }

        public int SourceTimelineId { get; private set; }

        public int TargetTimelineId { get; private set; }

        public int ActivityCount { get; private set; }

        public HashSet<int> UpdatedDates { get; private set; }

        public ImportTimelineActivitiesState(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, string timelineTypeName,
            CancellationToken cancellationToken, ILog log)
        {
            GroupListIdMap = new Dictionary<int, int>();
            GroupIdMap = new Dictionary<int, int>();
            FolderIdMap = new Dictionary<int, int>();
            UpdatedDates = new HashSet<int>();

            // Cancellation is checked before each database step, so a cancelled import stops
            // before doing more work.
            cancellationToken.ThrowIfCancellationRequested();
            log.Add("Importing activities for timeline " + timelineTypeName);

            // Throws if the source has no timeline, or several timelines, of this type.
            SourceTimelineId = GetTimelineId(srcConnection, timelineTypeName);

            cancellationToken.ThrowIfCancellationRequested();
            TargetTimelineId = GetTimelineId(dstTransaction, timelineTypeName);

            cancellationToken.ThrowIfCancellationRequested();
            log.Add("Source timeline ID: {0}; target timeline ID: {1}", SourceTimelineId, TargetTimelineId);

            // Counts only the activities that belong to the resolved source timeline.
            ActivityCount = srcConnection.ExecuteScalar<int>(@"select count(*) from Activity where TimelineId = @TimelineId",
                new KeyValuePair<string, object>("TimelineId", SourceTimelineId)
            );
            log.Add("{0} activities found", ActivityCount);

            // All counters are read through the destination transaction, so the reads take part in
            // that transaction.
            MaxActivityId = GetSequenceValue(dstTransaction, "Activity");
            MaxGroupListId = GetSequenceValue(dstTransaction, "GroupList");
            MaxGroupListItemId = GetSequenceValue(dstTransaction, "GroupListItem");
            MaxGroupId = GetSequenceValue(dstTransaction, "Group");
            MaxFolderId = GetSequenceValue(dstTransaction, "Folder");
            Timestamp = GetSequenceValue(dstTransaction, "Timestamp");
            // The stored value is a whole number of hours; for example, 4 becomes a 4-hour
            // TimeSpan.
            DayStartShift = TimeSpan.FromHours(GetSequenceValue(dstTransaction, "DayStartShift"));
        }

        private int GetSequenceValue(SqlCeTransaction transaction, string name)
        {
            // The updlock hint requests update locks on the matched Sequence row within this
            // transaction.
            return transaction.ExecuteScalar<int>(
                @"select CurrentValue from Sequence with (updlock) where Name = @Name",
                new KeyValuePair<string, object>("Name", name)
            );
        }

        /// <summary>
        /// The source side uses a plain connection and the target side a transaction; both
        /// overloads build the same command and share the counting logic below.
        /// </summary>
        private int GetTimelineId(SqlCeConnection connection, string timelineTypeName)
        {
            return GetTimelineId(connection.CreateCommand(EnumerateTimelinesSql,
                new KeyValuePair<string, object>("TypeName", timelineTypeName),
                new KeyValuePair<string, object>("SourceTypeName", LocalSourceTypeName)
            ));
        }

        private int GetTimelineId(SqlCeTransaction transaction, string timelineTypeName)
        {
            return GetTimelineId(transaction.CreateCommand(EnumerateTimelinesSql,
                new KeyValuePair<string, object>("TypeName", timelineTypeName),
                new KeyValuePair<string, object>("SourceTypeName", LocalSourceTypeName)
            ));
        }

        private int GetTimelineId(System.Data.IDbCommand command)
        {
            // Takes the first column of every returned row. ToArray lets the zero and multiple
            // cases be told apart before one id is chosen.
            var timelineIds = command.EnumerateValues().Select(r => r[0].AsInt32()).ToArray();
            if (timelineIds.Length == 0)
                throw new Exception("Timeline not found.");
            if (timelineIds.Length > 1)
                throw new Exception("Multiple timelines found: " + String.Join(", ", timelineIds));
            // Only reached when exactly one id was found.
            return timelineIds.Single();
        }
    }
}
