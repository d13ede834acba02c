/*
 * Maps a database version number to its ordered import actions, and rejects versions it has no
 * script for. Versions 18 through 22 share one script; any other value throws
 * ArgumentOutOfRangeException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JalreTor.Log;
using JalreTor.TimelineActivityImport.ScriptActions;

namespace JalreTor.TimelineActivityImport
{
    public class ImportScriptFactory
    {
        public static IEnumerable<IImportScriptAction> GetScript(int databaseVersion, ILog log)
        {
            switch (databaseVersion)
            {
                case 18:
                case 19:
                case 20:
                case 21:
                case 22:
                    return GetScript18(log);
                default:
                    throw new ArgumentOutOfRangeException("databaseVersion",
                        "Database version not supported: " + databaseVersion);
            }
        }

        /// <summary>
        /// Used only as a check: GetScript is not an iterator itself, so an unsupported version
        /// throws right away, and the returned script is discarded.
        /// </summary>
        public static void AssertDatabaseVersion(int databaseVersion, ILog log)
        {
            GetScript(databaseVersion, log);
        }

        /// <summary>
        /// Iterator: each action is created lazily as the caller enumerates, in this order, with
        /// the timestamp step before the four activity imports.
        /// </summary>
        private static IEnumerable<IImportScriptAction> GetScript18(ILog log)
        {
            yield return new IncrementTimestamp();
            yield return new ImportTimelineActivities("CyveTor/Tags", log);
            yield return new ImportTimelineActivities("CyveTor/ComputerUsage", log);
            yield return new ImportTimelineActivities("CyveTor/Applications", log);
            yield return new ImportTimelineActivities("CyveTor/Documents", log);
        }
    }
}
