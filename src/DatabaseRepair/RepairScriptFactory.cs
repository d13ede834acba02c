/*
 * Chooses the ordered list of repair actions for a database schema version. Versions 17 through 19
 * share one list and 20 through 22 share another, and any other version throws. Each list copies
 * the source tables into the template, then creates or updates per-table sequences, then generates
 * the ActivityUpdatedDate table, and finally creates or updates timestamp sequences. The list
 * methods are iterators, so no action is built until the caller enumerates the result. Each
 * enumeration also creates new shared lists that some copy actions hand on to later ones.
 */
#region

using System;
using System.Collections.Generic;
using JalreTor.DatabaseRepair.ScriptActions;
using JalreTor.Log;

#endregion

namespace JalreTor.DatabaseRepair
{
    public class RepairScriptFactory
    {
        /// <summary>
        /// This method is not an iterator, so an unsupported version throws as soon as it is
        /// called, before DatabaseRepairer copies any template. The lists it returns are lazy.
        /// </summary>
        public static IEnumerable<IRepairScriptAction> GetScript( int databaseVersion, ILog log )
        {
            switch ( databaseVersion )
            {
                // Versions 17, 18 and 19 all get the version-19 list, so a version-17 source is
                // rebuilt with the same actions as a version-19 one; the template file is still
                // chosen by the exact version.
                case 17:
                case 18:
                case 19:
                    return GetScript19( log );
                // Versions 20 to 22 get the version-22 list, which differs from the version-19
                // list in two ways: it handles the Document table in its copy, sequence and
                // timestamp steps, and its TimelineShare copy is given only "TimelineShare" as its
                // third argument.
                case 20:
                case 21:
                case 22:
                    return GetScript22( log );
                // A version outside 17 to 22, including 0 or a negative value, ends up here.
                default:
                    throw new ArgumentOutOfRangeException( "databaseVersion", "Database version not supported: " + databaseVersion );
            }
        }

        /// <summary>
        /// Actions are yielded in the order they must run, because DatabaseRepairer executes them
        /// in enumeration order on one destination transaction.
        /// </summary>
        private static IEnumerable<IRepairScriptAction> GetScript19( ILog log )
        {
            // These two lists are shared between actions: each one is handed to an earlier copy
            // action and then to later ones, so the group and group-list copies must stay ahead of
            // the group-list-item and activity copies that receive the same instances.
            var usedUXEntityKeyIds = new List<UXEntityKeyFixRule>();
            var usedUXGroupListKeyIds = new List<UXEntityKeyFixRule>();

            // DayStartShift is the only table handled by CopyOrCreateTableSequence rather than
            // CopyTable, and it runs first.
            yield return new CopyOrCreateTableSequence( "DayStartShift", log );
            yield return new CopyTable( "Timeline", log, null );
            yield return new CopyTable( "Server", log, new[] { "Server" } );
            // Here the TimelineShare copy is given both "TimelineShare" and "DeletedEntity",
            // unlike the version-22 list.
            yield return new CopyTable( "TimelineShare", log, new[] { "TimelineShare", "DeletedEntity" } );
            yield return new CopyTable( "Folder", log, null );
            // Group, GroupList, GroupListItem and Activity use dedicated copy actions instead of
            // CopyTable, and these are the four that take the shared key-rule lists.
            yield return new CopyGroupTable( log, usedUXEntityKeyIds );
            yield return new CopyGroupListTable( log, usedUXGroupListKeyIds );
            yield return new CopyGroupListItemTable( log, usedUXEntityKeyIds, usedUXGroupListKeyIds );
            yield return new CopyActivityTable( log, usedUXGroupListKeyIds );
            // Copying DatabaseVersion brings the source version rows across into the template
            // copy.
            yield return new CopyTable( "DatabaseVersion", log, null );
            yield return new CopyTable( "DeletedEntity", log, new[] { "DeletedEntity" } );
            yield return new CopyTable( "StatisticsGroup", log, new[] { "StatisticsGroup" } );
            yield return new CopyTable( "Statistics", log, new[] { "Statistics" } );
            yield return new CopyTable( "GroupStatistics", log, new[] { "GroupStatistics" } );
            yield return new CopyTable( "GroupStatisticsGroup", log, new[] { "GroupStatisticsGroup" } );
            yield return new CopyTable( "TopStatistics", log, new[] { "TopStatistics" } );

            // Sequence actions follow all copy actions, so they run against tables that already
            // hold the copied rows. GroupStatistics and TopStatistics are copied but get no entry
            // here, while StatisticsCache gets an entry but is not copied above.
            yield return new CreateOrUpdateTableSequence( "Activity", log );
            yield return new CreateOrUpdateTableSequence( "DeletedEntity", log );
            yield return new CreateOrUpdateTableSequence( "Folder", log );
            yield return new CreateOrUpdateTableSequence( "Group", log );
            yield return new CreateOrUpdateTableSequence( "GroupList", log );
            yield return new CreateOrUpdateTableSequence( "GroupListItem", log );
            yield return new CreateOrUpdateTableSequence( "GroupStatisticsGroup", log );
            yield return new CreateOrUpdateTableSequence( "Server", log );
            yield return new CreateOrUpdateTableSequence( "Statistics", log );
            yield return new CreateOrUpdateTableSequence( "StatisticsCache", log );
            yield return new CreateOrUpdateTableSequence( "StatisticsGroup", log );
            yield return new CreateOrUpdateTableSequence( "Timeline", log );
            yield return new CreateOrUpdateTableSequence( "TimelineShare", log );

            // This runs after the sequence step and before the timestamp step, whose list names
            // ActivityUpdatedDate, so it must stay in this position.
            yield return new GenerateActivityUpdatedDateTable( log );

            // Each pair gives a table name and a column name. DeletedEntity is paired with
            // DeletedTimestamp, while every other table uses UpdatedTimestamp.
            yield return new CreateOrUpdateTimestampSequence( new[]
                                                              {
                                                                  new KeyValuePair<string, string>( "Activity", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "ActivityUpdatedDate", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "DeletedEntity", "DeletedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "Folder", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "Group", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "GroupList", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "StatisticsCache", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "StatisticsGroup", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "Timeline", "UpdatedTimestamp" ),
                                                              }, log );

        }

        /// <summary>
        /// This list runs the same steps in the same order as GetScript19, with the differences
        /// noted at the version switch.
        /// </summary>
        private static IEnumerable<IRepairScriptAction> GetScript22( ILog log )
        {
            // As in GetScript19, these lists are new on every enumeration and link the group and
            // group-list copies to the item and activity copies that follow.
            var usedUXEntityKeyIds = new List<UXEntityKeyFixRule>();
            var usedUXGroupListKeyIds = new List<UXEntityKeyFixRule>();

            yield return new CopyOrCreateTableSequence( "DayStartShift", log );
            yield return new CopyTable( "Timeline", log, null );
            yield return new CopyTable( "Server", log, new[] { "Server" } );
            // Unlike the version-19 list, TimelineShare is copied with only its own name as the
            // third argument.
            yield return new CopyTable( "TimelineShare", log, new[] { "TimelineShare" } );
            yield return new CopyTable( "Folder", log, null );
            yield return new CopyGroupTable( log, usedUXEntityKeyIds );
            yield return new CopyGroupListTable( log, usedUXGroupListKeyIds );
            yield return new CopyGroupListItemTable( log, usedUXEntityKeyIds, usedUXGroupListKeyIds );
            yield return new CopyActivityTable( log, usedUXGroupListKeyIds );
            yield return new CopyTable( "DatabaseVersion", log, null );
            yield return new CopyTable( "DeletedEntity", log, new[] { "DeletedEntity" } );
            // Document is copied with a null third argument and placed after DeletedEntity; this
            // step exists only in this list.
            yield return new CopyTable( "Document", log, null );
            yield return new CopyTable( "StatisticsGroup", log, new[] { "StatisticsGroup" } );
            yield return new CopyTable( "Statistics", log, new[] { "Statistics" } );
            yield return new CopyTable( "GroupStatistics", log, new[] { "GroupStatistics" } );
            yield return new CopyTable( "GroupStatisticsGroup", log, new[] { "GroupStatisticsGroup" } );
            yield return new CopyTable( "TopStatistics", log, new[] { "TopStatistics" } );

            yield return new CreateOrUpdateTableSequence( "Activity", log );
            yield return new CreateOrUpdateTableSequence( "DeletedEntity", log );
            // Document gets a sequence step here, so it must already have been copied above.
            yield return new CreateOrUpdateTableSequence( "Document", log );
            yield return new CreateOrUpdateTableSequence( "Folder", log );
            yield return new CreateOrUpdateTableSequence( "Group", log );
            yield return new CreateOrUpdateTableSequence( "GroupList", log );
            yield return new CreateOrUpdateTableSequence( "GroupListItem", log );
            yield return new CreateOrUpdateTableSequence( "GroupStatisticsGroup", log );
            yield return new CreateOrUpdateTableSequence( "Server", log );
            yield return new CreateOrUpdateTableSequence( "Statistics", log );
            yield return new CreateOrUpdateTableSequence( "StatisticsCache", log );
            yield return new CreateOrUpdateTableSequence( "StatisticsGroup", log );
            yield return new CreateOrUpdateTableSequence( "Timeline", log );
            yield return new CreateOrUpdateTableSequence( "TimelineShare", log );

            yield return new GenerateActivityUpdatedDateTable( log );

            // Same table and column pairs as the version-19 list, plus Document with
            // UpdatedTimestamp.
            yield return new CreateOrUpdateTimestampSequence( new[]
                                                              {
                                                                  new KeyValuePair<string, string>( "Activity", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "ActivityUpdatedDate", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "DeletedEntity", "DeletedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "Document", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "Folder", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "Group", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "GroupList", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "StatisticsCache", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "StatisticsGroup", "UpdatedTimestamp" ),
                                                                  new KeyValuePair<string, string>( "Timeline", "UpdatedTimestamp" ),
                                                              }, log );
        }
    }
}
