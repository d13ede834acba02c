/*
 * Field-only records for the activities, folders, groups and group lists handled during timeline
 * activity import. Nullable ids mark optional references, such as an activity with no group.
 */
using System;

namespace JalreTor.TimelineActivityImport.ScriptActions.Dto
{
    public class Activity
    {
        public Int32 ActivityId;
        public String DisplayName;
        public Int32? GroupId;
        public Int32? GroupListId;
        public DateTimeOffset StartTime;
        public DateTimeOffset EndTime;
        public String TextData;
    }

    public class Folder
    {
        public Int32 FolderId;
        public String DisplayName;
        public Int32 Color;
        public String Key;
    }

    public class Group
    {
        public Int32 GroupId;
        public String DisplayName;
        public Int32 Color;
        public Byte[] Icon16;
        public Byte[] Icon32;
        public Int32? FolderId;
        public String TextData;
        public String Key;
        public Boolean DeleteWhenNotUsed;
        public Boolean SkipColor;
    }

    public class GroupList
    {
        public Int32 GroupListId;
        public Int32 TimelineId;
        public String Key;
        public Boolean DeleteWhenNotUsed;
        public Int32 UpdatedTimestamp;
        public Int32? Color;
        /// <summary>
        /// Ids of the groups that belong to this group list.
        /// </summary>
        public Int32[] GroupIds;
    }
}
