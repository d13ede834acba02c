/*
 * Finds a file path not yet taken on disk by inserting a suffix before the extension and, if
 * needed, a counter in parentheses. For example, a.sdf with suffix _old gives a_old.sdf, or a_old
 * (1).sdf if that exists, then a_old (2).sdf, and so on.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.DatabaseRepair
{
    public static class PathGenerator
    {
        public static string GetNextFreeFilePath(string filePath, string nameSuffix)
        {
            return GetNextFreeFilePath(RemoveExtension(filePath) + nameSuffix + Path.GetExtension(filePath));
        }

        public static string GetNextFreeFilePath(string path)
        {
            if (!File.Exists(path))
                return path;

            // Tries (1), (2) and onward in order and returns the first path that does not exist,
            // so the result carries the lowest free number.
            int i = 0;
            string numberedPath;
            do
            {
                ++i;
                numberedPath = GeneratePathWithNumber(path, i);
            }
            while (File.Exists(numberedPath));

            return numberedPath;
        }

        public static string RemoveExtension(string path)
        {
            // Cuts exactly the extension's length from the end, so a path without an extension
            // comes back unchanged.
            return path.Remove(path.Length - Path.GetExtension(path).Length);
        }

        private static string GeneratePathWithNumber(string path, int number)
        {
            return string.Format("{0} ({1}){2}", RemoveExtension(path), number, Path.GetExtension(path));
        }
    }
}
