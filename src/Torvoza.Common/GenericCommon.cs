/*
 * Null-safe row check and an append-only text log. A Log folder under the application base
 * directory is created if missing, and each call appends one line stamped with local time to
 * fileName followed by the yyyyMMdd date and .txt.
 */
using System;
using System.Data;
using System.IO;

namespace Torvoza.Common
{
    public static class GenericCommon
    {
        public static bool IsHasRow(DataTable dt)
        {
            return dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// 写日志：程序目录 Log 下按日期的文件，每行带时间
        /// </summary>
        public static void WriteTextLog(string text, string fileName = "Log")
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, $"{fileName}{DateTime.Now:yyyyMMdd}.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
        }
    }
}
