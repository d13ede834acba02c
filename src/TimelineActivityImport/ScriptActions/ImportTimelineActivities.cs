/*
 * Copies every activity of one timeline from a source SQL Server Compact database into a target
 * timeline within a destination transaction. It also brings along the group lists, list items,
 * groups and folders those activities reference. Activities stream from the source in batches of
 * 1000. Before each batch is inserted, its group lists and groups are resolved, and groups in turn
 * resolve their folders. A source row whose Key already exists in the target timeline, ignoring
 * case, is reused; otherwise it is inserted with the next id from a counter on the shared state
 * object, whose old-to-new id maps carry results across batches. Once all activities are in, the
 * dates they cover are stamped in ActivityUpdatedDate and the Sequence table receives the final
 * counter values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;
using JalreTor.TimelineActivityImport.ScriptActions.Dto;
using System.Data;
using System.Data.SqlServerCe;
using System.Data.Sql;

namespace JalreTor.TimelineActivityImport.ScriptActions
{
	/// <summary>
	/// Keeps only the timeline type name and log between calls; everything belonging to one run
	/// lives in an ImportTimelineActivitiesState built inside Execute.
	/// </summary>
	public class ImportTimelineActivities : IImportScriptAction
	{
		/// <summary>
		/// Only handed on to the ImportTimelineActivitiesState constructor.
		/// </summary>
		private readonly string _timelineTypeName;
		private readonly ILog _log;

		public ImportTimelineActivities(string timelineTypeName, ILog log)
		{
			_timelineTypeName = timelineTypeName;
			_log = log;
		}

		/// <summary>
		/// openSrcConnection is called twice: here for the group, list and folder lookups, and
		/// again inside EnumerateActivities, so the activity reader keeps its own open connection
		/// while srcConnection runs the lookup queries.
		/// </summary>
		public void Execute(Func<SqlCeConnection> openSrcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
		{
			using (var srcConnection = openSrcConnection())
			{
				var state = new ImportTimelineActivitiesState(srcConnection, dstTransaction, _timelineTypeName, cancellationToken, _log);
				cancellationToken.ThrowIfCancellationRequested();
				// Returning on zero also keeps the percentage division below from dividing by
				// zero.
				if (state.ActivityCount == 0) return;
					var currentProgress = 0;
					var reportedProgress = 0;
					_log.Add("Importing ({0}%)", reportedProgress);
					// Both the enumeration and Batch are lazy, so at most one batch of activities
					// is held in memory at a time.
					foreach (var batch in EnumerateActivities(openSrcConnection, state, cancellationToken).Batch(1000))
					{
						InsertActivities(srcConnection, dstTransaction, batch, state, cancellationToken);
						currentProgress += batch.Length;
						// Integer percent; with 2500 activities the first batch gives
						// 1000*100/2500 = 40, and the log line is rewritten only when that number
						// changes.
						var percent = currentProgress * 100 / state.ActivityCount;
						if (percent != reportedProgress)
						{
							reportedProgress = percent;
							_log.Update("Importing ({0}%)", reportedProgress);
						}
					}
					// Runs after every batch because UpdatedDates is filled as activities are
					// inserted; sequences come last so they get the final counter values.
					UpdateUpdatedDates(dstTransaction, state, cancellationToken);
					cancellationToken.ThrowIfCancellationRequested();
					UpdateSequences(dstTransaction, state);
			}
		}

		/// <summary>
		/// Groups and group lists are inserted first so that GroupIdMap and GroupListIdMap hold a
		/// destination id for every reference in this batch before the activity rows look them up.
		/// </summary>
		private void InsertActivities(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, Activity[] activities, ImportTimelineActivitiesState state, CancellationToken cancellationToken)
		{
		
			InsertGroups(srcConnection, dstTransaction, activities.Where(a => a.GroupId.HasValue).Select(a => a.GroupId.Value), state, cancellationToken);
			InsertGroupLists(srcConnection, dstTransaction, activities.Where(a => a.GroupListId.HasValue).Select(a => a.GroupListId.Value), state, cancellationToken);

			// The updatable result set over the whole table is used only to append rows through
			// CreateRecord and Insert.
			using (var command = new SqlCeCommand(
				"select ActivityId, TimelineId, Displayname, GroupId, GroupListId, StartLocalDate, StartLocalTime, StartUtcTime, EndLocalDate, EndLocalTime, EndUtcTime, TextData, UpdatedTimestamp from Activity",
				dstTransaction.Connection,
				dstTransaction))
			using (var resultSet = command.ExecuteResultSet(
				ResultSetOptions.Updatable))
			{
				foreach (var activity in activities)
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						var record = resultSet.CreateRecord();

						// Both date values depend on the state's DayStartShift; the same values
						// are stored in the row and used to mark updated dates.
						var startDate = activity.StartTime.AsStartDate(state.DayStartShift);
						var endDate = activity.EndTime.AsEndDate(state.DayStartShift);

						// Pre-increment: each new id is the counter plus one, and the counter is
						// left at the last id used, which UpdateSequences later stores.
						record[0] = ++state.MaxActivityId;
						record[1] = state.TargetTimelineId;
						record[2] = activity.DisplayName;
						// A null source reference leaves the column unassigned in the new record,
						// as with GroupListId below.
						if(activity.GroupId.HasValue)
							record[3] = state.GroupIdMap[activity.GroupId.Value];
						if (activity.GroupListId.HasValue)
							record[4] = state.GroupListIdMap[activity.GroupListId.Value];
						record[5] = startDate;
						record[6] = activity.StartTime.DateTime;
						record[7] = activity.StartTime.UtcDateTime;
						record[8] = endDate;
						record[9] = activity.EndTime.DateTime;
						record[10] = activity.EndTime.UtcDateTime;
						record[11] = activity.TextData;
						record[12] = state.Timestamp;

						resultSet.Insert(record);

						// Every date from start through end is recorded; repeats across activities
						// do no harm because Intersect and Except later yield distinct values.
						state.UpdatedDates.AddRange(startDate.Through(endDate));
					}
					catch (Exception ex)
					{
						// Wraps any failure, including a missing map entry, with the source
						// activity id so the bad row can be found.
						throw new ApplicationException(string.Format("Activity: {0}", activity.ActivityId), ex);
					}
				}
			}
		}

		/// <summary>
		/// Works in phases: map ids already resolved or matched by Key, load member groups of the
		/// lists still missing, insert those lists, insert their groups, then insert list items
		/// that point at both new ids.
		/// </summary>
		private void InsertGroupLists(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, IEnumerable<int> groupListIds, ImportTimelineActivitiesState state, CancellationToken cancellationToken)
		{
			var newIds = groupListIds.Distinct().OrderBy(id => id).Where(id => !state.GroupListIdMap.ContainsKey(id));
			var toInsert = new Dictionary<int, GroupList>();
			foreach (var ids in newIds.Batch(1000, cancellationToken))
			{
				// Ids are integers, so they are written straight into the IN list instead of being
				// passed as parameters.
				var groupLists = srcConnection
					.EnumerateValues(string.Format("select GroupListId, [Key], DeleteWhenNotUsed, Color from GroupList where GroupListId in ({0})", String.Join(",", ids)))
					.Select(r => new GroupList
					{
						GroupListId = r[0].AsInt32(),
						Key = r[1] as string,
						DeleteWhenNotUsed = r[2].AsBoolean(),
						Color = r[3].AsNullableInt32()
					})
					.ToArray();

				var existingGroupLists = GetExistingEntities(dstTransaction, "GroupList", state.TargetTimelineId, groupLists.Select(g => g.Key));
				foreach (var groupList in groupLists)
				{
					int existingId;
					// A list whose Key already exists in the target timeline is reused as is; its
					// items are not touched.
					if (existingGroupLists.TryGetValue(groupList.Key, out existingId))
						state.GroupListIdMap.Add(groupList.GroupListId, existingId);
					else
						toInsert.Add(groupList.GroupListId, groupList);
				}
			}

			if (toInsert.Count == 0)
				return;

			foreach (var groupListBatch in toInsert.Values.Batch(1000))
			{
				// Items are fetched per 1000 lists and grouped by list id; a list with no items
				// keeps GroupIds null and is skipped when items are written.
				var itemsByGroupList = srcConnection
					.EnumerateValues(string.Format(@"select GroupListId, GroupId, DisplayOrder from GroupListItem where GroupListId in ({0})",
						String.Join(",", groupListBatch.Select(gl => gl.GroupListId))))
					.GroupBy(r => r[0].AsInt32())
					.ToArray();

				foreach(var groupListItems in itemsByGroupList)
				{
					// Source DisplayOrder only fixes the order; new orders are renumbered from 1,
					// so source orders 5, 9, 20 become 1, 2, 3.
					toInsert[groupListItems.Key].GroupIds = groupListItems.OrderBy(g => g[2].AsInt32()).Select(g => g[1].AsInt32()).ToArray();
				}
			}

			using (var command = new SqlCeCommand(
				"select GroupListId, TimelineId, [Key], DeleteWhenNotUsed, UpdatedTimestamp, Color from GroupList",
				dstTransaction.Connection,
				dstTransaction))
			using (var resultSet = command.ExecuteResultSet(
				ResultSetOptions.Updatable))
			{
				foreach (var groupList in toInsert.Values)
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						var record = resultSet.CreateRecord();

						record[0] = ++state.MaxGroupListId;
						record[1] = state.TargetTimelineId;
						record[2] = groupList.Key;
						record[3] = groupList.DeleteWhenNotUsed;
						record[4] = state.Timestamp;
						if(groupList.Color.HasValue)
							record[5] = groupList.Color;

						resultSet.Insert(record);

						// The mapping is added only after Insert succeeds, so later activities and
						// the item rows below resolve to this new id.
						state.GroupListIdMap.Add(groupList.GroupListId, state.MaxGroupListId);
					}
					catch (Exception ex)
					{
						throw new ApplicationException(string.Format("GroupList: {0}", groupList.GroupListId), ex);
					}
				}
			}

			// Groups must exist before the item rows, which look up GroupIdMap; groups already
			// mapped are filtered out by InsertGroups itself.
			InsertGroups(srcConnection, dstTransaction, 
				toInsert.Values.Where(gl => gl.GroupIds != null).SelectMany(gl => gl.GroupIds), 
				state, cancellationToken);

			using (var command = new SqlCeCommand(
				"select GroupListItemId, GroupListId, GroupId, DisplayOrder from GroupListItem",
				dstTransaction.Connection,
				dstTransaction))
			using (var resultSet = command.ExecuteResultSet(
				ResultSetOptions.Updatable))
			{
				foreach (var groupList in toInsert.Values.Where(gl => gl.GroupIds != null))
				{
					var displayOrder = 0;
					foreach (var groupId in groupList.GroupIds)
					{
						cancellationToken.ThrowIfCancellationRequested();
						try
						{
							var record = resultSet.CreateRecord();

							record[0] = ++state.MaxGroupListItemId;
							// Resolves to the id assigned just above, since only lists from
							// toInsert reach this loop.
							record[1] = state.GroupListIdMap[groupList.GroupListId];
							record[2] = state.GroupIdMap[groupId];
							record[3] = ++displayOrder;

							resultSet.Insert(record);
						}
						catch (Exception ex)
						{
							throw new ApplicationException(string.Format("GroupList: {0}", groupList.GroupListId), ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// Called for each activity batch and for new group lists; groups mapped on an earlier call
		/// are skipped, so each source group is mapped at most once per run.
		/// </summary>
		private void InsertGroups(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, IEnumerable<int> groupIds, ImportTimelineActivitiesState state, CancellationToken cancellationToken)
		{
			var newIds = groupIds.Distinct().OrderBy(id => id).Where(id => !state.GroupIdMap.ContainsKey(id));
			var toInsert = new List<Group>();
			foreach (var ids in newIds.Batch(1000, cancellationToken))
			{
				var groups = srcConnection
					.EnumerateValues(string.Format(@"select GroupId, DisplayName, Color, Icon16, Icon32, FolderId, TextData, [Key], DeleteWhenNotUsed, SkipColor from [Group] where GroupId in ({0})",
						String.Join(",", ids)), cancellationToken)
					.Select(r => new Group
					{
						GroupId = r[0].AsInt32(),
						DisplayName = r[1] as string,
						Color = r[2].AsInt32(),
						Icon16 = r[3] as byte[],
						Icon32 = r[4] as byte[],
						FolderId = r[5].AsNullableInt32(),
						TextData = r[6] as string,
						Key = r[7] as string,
						DeleteWhenNotUsed = r[8].AsBoolean(),
						SkipColor = r[9].AsBoolean()
					})
					.ToArray();
				// Matching is by Key within the target timeline; a matched group keeps its
				// destination folder and other columns.
				var existingGroups = GetExistingEntities(dstTransaction, "Group", state.TargetTimelineId, groups.Select(g => g.Key));
				foreach (var group in groups)
				{
					int existingId;
					if (existingGroups.TryGetValue(group.Key, out existingId))
						state.GroupIdMap.Add(group.GroupId, existingId);
					else
						toInsert.Add(group);
				}
			}

			if (toInsert.Count == 0)
				return;

			// Folders are resolved only for groups about to be inserted, because the FolderIdMap
			// lookup below needs a destination id for each one.
			InsertFolders(srcConnection, dstTransaction,
				toInsert.Where(g => g.FolderId.HasValue).Select(g => g.FolderId.Value), state, cancellationToken);

			using (var command = new SqlCeCommand(

				"select GroupId, TimelineId, Displayname, Color, Icon16, Icon32, FolderId, textData, [Key], DeleteWhenNotUsed, UpdatedTimestamp, SkipColor from [Group]",
				dstTransaction.Connection,
				dstTransaction))
			using (var resultSet = command.ExecuteResultSet(
				ResultSetOptions.Updatable))
			{
				foreach (var group in toInsert)
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						var record = resultSet.CreateRecord();
						record[0] = ++state.MaxGroupId;
						record[1] = state.TargetTimelineId;
						record[2] = group.DisplayName;
						record[3] = group.Color;
						if(group.Icon16 != null)
							record[4] = group.Icon16;
						if (group.Icon32 != null)
							record[5] = group.Icon32;
						if (group.FolderId.HasValue)
							record[6] = state.FolderIdMap[group.FolderId.Value];
						if (group.TextData != null)
							record[7] = group.TextData;
						record[8] = group.Key;
						record[9] = group.DeleteWhenNotUsed;
						record[10] = state.Timestamp;
						record[11] = group.SkipColor;

						resultSet.Insert(record);

						state.GroupIdMap.Add(group.GroupId, state.MaxGroupId);
					}
					catch (Exception ex)
					{
						throw new ApplicationException(string.Format("Group: {0}", group.GroupId), ex);
					}
				}
			}
		}

		/// <summary>
		/// Same find-or-insert pattern as groups and lists, but folders reference nothing else, so
		/// no further inserts follow.
		/// </summary>
		private void InsertFolders(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, IEnumerable<int> folderIds, ImportTimelineActivitiesState state, CancellationToken cancellationToken)
		{
			var newIds = folderIds.Distinct().OrderBy(id => id).Where(id => !state.FolderIdMap.ContainsKey(id));
			var toInsert = new List<Folder>();
			foreach (var ids in newIds.Batch(1000, cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var folders = srcConnection
					.EnumerateValues(string.Format(@"select FolderId, DisplayName, Color, [Key] from Folder where FolderId in ({0})",
						String.Join(",", ids)))
					.Select(r => new Folder
					{
						FolderId = r[0].AsInt32(),
						DisplayName = r[1] as string,
						Color = r[2].AsInt32(),
						Key = r[3] as string
					})
					.ToArray();
				cancellationToken.ThrowIfCancellationRequested();
				var existingFolders = GetExistingEntities(dstTransaction, "Folder", state.TargetTimelineId, folders.Select(f => f.Key));
				foreach (var folder in folders)
				{
					int existingId;
					if (existingFolders.TryGetValue(folder.Key, out existingId))
						state.FolderIdMap.Add(folder.FolderId, existingId);
					else
						toInsert.Add(folder);
				}
			}

			if (toInsert.Count == 0)
				return;

			using (var command = new SqlCeCommand(
				"select FolderId, TimelineId, Displayname, Color, [Key], UpdatedTimestamp from Folder",
				dstTransaction.Connection,
				dstTransaction))
			using (var resultSet = command.ExecuteResultSet(
				ResultSetOptions.Updatable))
			{
				foreach (var folder in toInsert)
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						var record = resultSet.CreateRecord();

						record[0] = ++state.MaxFolderId;
						record[1] = state.TargetTimelineId;
						record[2] = folder.DisplayName;
						record[3] = folder.Color;
						record[4] = folder.Key;
						record[5] = state.Timestamp;

						resultSet.Insert(record);

						state.FolderIdMap.Add(folder.FolderId, state.MaxFolderId);
					}
					catch (Exception ex)
					{
						throw new ApplicationException(string.Format("Folder: {0}", folder.FolderId), ex);
					}
				}
			}
		}

		/// <summary>
		/// Builds a Key-to-destination-id map with a case-insensitive comparer, so source keys
		/// "Work" and "work" both match the same destination row.
		/// </summary>
		private Dictionary<string, int> GetExistingEntities(SqlCeTransaction transaction, string tableName, int timelineId, IEnumerable<string> keys)
		{
			return EnumerateExistingEntities(transaction, tableName, timelineId, keys)
				.ToDictionary(r => r[1] as string, r => r[0].AsInt32(), StringComparer.InvariantCultureIgnoreCase);
		}

		private IEnumerable<object[]> EnumerateExistingEntities(SqlCeTransaction transaction, string tableName, int timelineId, IEnumerable<string> keys)
		{
			foreach(var batch in keys.Batch(1000))
			{
				var kvps = batch.Select((k, i) => new KeyValuePair<string, object>("Key" + i, k)).ToArray();
				var sql = string.Format(@"select {0}Id, [Key] from [{0}] where TimelineId = @TimelineId and [Key] in ({1}) ",
					tableName, String.Join(",", kvps.Select(p => "@" + p.Key)));
				kvps = kvps.Concat(new[]
				{
					new KeyValuePair<string, object>("TimelineId", timelineId)
				}).ToArray();
				// Being an iterator, no query runs until ToDictionary enumerates it.
				foreach(var value in transaction.EnumerateValues(sql, kvps))
					yield return value;
			}
		}

		/// <summary>
		/// The connection is disposed when the caller finishes or abandons enumeration, since the
		/// using block lives inside the iterator.
		/// </summary>
		private IEnumerable<Activity> EnumerateActivities(Func<SqlCeConnection>  openConnection, ImportTimelineActivitiesState state, CancellationToken cancellationToken)
		{
			using (var connection = openConnection())
			{
				foreach (var values in connection.EnumerateValues(
					"select ActivityId, Displayname, GroupId, GroupListId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, TextData from Activity where TimelineId = @TimelineId",
					cancellationToken,
					new KeyValuePair<string, object>("TimelineId", state.SourceTimelineId)))
				{
					// Only local and UTC times are read; local dates are recomputed from them at
					// insert time.
					yield return new Activity
					{
						ActivityId = values[0].AsInt32(),
						DisplayName = values[1] as string,
						GroupId = values[2].AsNullableInt32(),
						GroupListId = values[3].AsNullableInt32(),
						StartTime = DateTimeExtensions.CreateDateTimeOffset(values[4].AsDateTime(), values[5].AsDateTime()),
						EndTime = DateTimeExtensions.CreateDateTimeOffset(values[6].AsDateTime(), values[7].AsDateTime()),
						TextData = values[8] as string
					};
				}
			}
		}

		/// <summary>
		/// If nothing of a given kind was inserted, its counter was never incremented and the value
		/// it already held is written back.
		/// </summary>
		public void UpdateSequences(SqlCeTransaction transaction, ImportTimelineActivitiesState state)
		{
				_log.Add("Updating sequences...");
				SetSequenceValue(transaction, "Activity", state.MaxActivityId);
				SetSequenceValue(transaction, "GroupList", state.MaxGroupListId);
				SetSequenceValue(transaction, "GroupListItem", state.MaxGroupListItemId);
				SetSequenceValue(transaction, "Group", state.MaxGroupId);
				SetSequenceValue(transaction, "Folder", state.MaxFolderId);
		}

		private void SetSequenceValue(SqlCeTransaction transaction, string name, int value)
		{
			transaction.ExecuteNonQuery(
				"update Sequence set CurrentValue = @Value where Name = @Name",
				new KeyValuePair<string, object>("Name", name),
				new KeyValuePair<string, object>("Value", value));
		}

		/// <summary>
		/// Dates are integers; those already present for the target timeline get a new timestamp
		/// and the rest are inserted. With UpdatedDates {3,4,5} and existing {4,9}, date 4 is
		/// updated and 3 and 5 are inserted.
		/// </summary>
		private void UpdateUpdatedDates(SqlCeTransaction dstTransaction, ImportTimelineActivitiesState state, CancellationToken cancellationToken)
		{
			if (state.UpdatedDates.Count == 0)
				return;

			var existingDates = dstTransaction.EnumerateValues(
				"select Date from ActivityUpdatedDate where TimelineId = " + state.TargetTimelineId).ToHashSet(r => r[0].AsInt32());
			cancellationToken.ThrowIfCancellationRequested();

			var changedDates = state.UpdatedDates.Intersect(existingDates).OrderBy(d => d).ToArray();
			if (changedDates.Length != 0)
			{
				_log.Add("Updating updated dates ({0})...", changedDates.Length);

					foreach(var batch in changedDates.Batch(1000))
					{
						cancellationToken.ThrowIfCancellationRequested();
						// Updates in groups of 1000 dates per IN list, all stamped with the run's
						// single Timestamp.
						dstTransaction.ExecuteNonQuery(
							string.Format("update ActivityUpdatedDate set UpdatedTimestamp = {0} where TimelineId = {1} and Date in ({2})",
							state.Timestamp, state.TargetTimelineId, String.Join(",", batch)));
					}
			}
			var newDates = state.UpdatedDates.Except(existingDates).OrderBy(d => d).ToArray();
			if (newDates.Length == 0)
				return;
			_log.Add("Inserting updated dates ({0})...", newDates.Length);
			using (var command = new SqlCeCommand(
				"select TimelineId, Date, UpdatedTimestamp from ActivityUpdatedDate",
				dstTransaction.Connection,
				dstTransaction))
			using (var resultSet = command.ExecuteResultSet(
				ResultSetOptions.Updatable))
			{
				// newDates holds only dates missing from the table, so each insert adds a distinct
				// TimelineId and Date pair.
				foreach (var date in newDates)
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						var record = resultSet.CreateRecord();
						record[0] = state.TargetTimelineId;
						record[1] = date;
						record[2] = state.Timestamp;

						resultSet.Insert(record);
					}
					catch (Exception ex)
					{
						throw new ApplicationException(string.Format("Date: {0}", date), ex);
					}
				}
			}
		}
	}
}
