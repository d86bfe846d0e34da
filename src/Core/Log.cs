/*
 * Writes errors to the trace listeners as one message: the source, the exception text and the SQL
 * that was running.
 */
using System;
using System.Diagnostics;

namespace Torvoza.Core
{
    /// <summary>
    /// 日志：来源、异常和SQL写入跟踪
    /// </summary>
    public class Log
    {
        /// <summary>
        /// One shared instance serves every caller.
        /// </summary>
        public static Log Instance { get; } = new Log();

        public void SaveLog(string source, Exception ex, string sql)
        {
            Trace.TraceError("{0}: {1}{2}SQL: {3}", source, ex, Environment.NewLine, sql);
        }
    }
}
