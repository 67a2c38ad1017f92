/*
 * Runs a Windows service whose 10-second timer repeatedly calls UnionMallSync.Process.Exec,
 * logging a start row and any error row through the photoSaveLog procedure on the "conn" database.
 * OnStart and OnStop switch the process's StopFlag and the timer together. The "running" flag is
 * shared across timer threads so only one Exec runs at a time. WriteEntry and GetLogEntryType map
 * LogType values onto the Windows event log.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using Tiger.Common;
using System.Configuration;
using UnionMallSync;
namespace UnionMallService
{
    /// <summary>
    /// Service1 的摘要说明。
    /// </summary>
    public class UnionMallSyncService : System.ServiceProcess.ServiceBase
    {
        public const string MACHINE_NAME = ".";
        public const string LOG_NAME = "Application";
        public const short CATEGORY = 0;
        private System.Timers.Timer timer1;
        UnionMallSync.Process process = new UnionMallSync.Process();
        /// <summary>
        /// Read once when the service object is constructed; both log calls reuse it.
        /// </summary>
        string conn = System.Configuration.ConfigurationManager.AppSettings["conn"];
        int running = 0;
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public UnionMallSyncService()
        {
            // 该调用是 Windows.Forms 组件设计器所必需的。
            InitializeComponent();
        }

        /// <summary>
        /// 设置具体的操作，以便服务可以执行它的工作。
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Cleared before the timer is enabled, so any tick that starts after this sees the
            // flag false.
            process.StopFlag = false;
            timer1.Enabled = true;
        }

        /// <summary>
        /// 停止此服务。
        /// </summary>
        protected override void OnStop()
        {
            process.StopFlag = true;
            timer1.Enabled = false;
        }

        private void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Forces a full collection on every tick, including ticks that skip because a run is
            // in progress.
            System.GC.Collect();
            try
            {
                // Elapsed fires on a thread-pool thread every interval even if the previous tick
                // is still running, so this flag, checked and set in one step before the start
                // row, makes a tick skip while a run is in progress.
                if (Interlocked.CompareExchange(ref running, 1, 0) == 0)
                {                
                    string ServiceObject = System.Configuration.ConfigurationManager.AppSettings["ServiceObject"].ToString();
                    // Calls photoSaveLog with two quoted arguments, "begin" and the ServiceObject
                    // setting plus " start", passed through SqlText.
                    DBClient.NonQuery(string.Format("photoSaveLog  '{0}','{1}'", "begin", SqlText(ServiceObject + " start")), conn);
                    process.Exec();
                    // Reached only when Exec returns normally; the failure path resets the flag in
                    // the catch block.
                    running = 0;
                }
            }
            catch (Exception ex)
            {
                string ServiceObject = System.Configuration.ConfigurationManager.AppSettings["ServiceObject"].ToString();
                // The flag is reset here so that an exception from the start row or Exec does not
                // block all later runs.
                running = 0;
                // The error row puts ServiceObject plus " err " in the first argument and the
                // exception message in the second, both quote-escaped.
                DBClient.NonQuery(string.Format("photoSaveLog  '{0}','{1}'", SqlText(ServiceObject + " err "), SqlText(ex.Message)), conn);
            }
        }

        private static string SqlText(string value)
        {
            // Doubles single quotes, so O'Neil becomes O''Neil inside the quoted argument; null
            // stays null, which string.Format writes as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Numbers match EventLogEntryType's Error, Warning and Information, which GetLogEntryType
        /// relies on to convert by value.
        /// </summary>
        public enum LogType
        {
            Error = 1,
            Warning = 2,
            Information = 4
        }

        /// <summary>
        /// Creates the source under the Application log if it is missing; a SecurityException from
        /// the check, creation or write is swallowed, so the entry is silently dropped.
        /// </summary>
        public void WriteEntry(string source, string message, LogType type, int eventID)
        {
            try
            {
                // 确定Event Log源是否存在
                if (!System.Diagnostics.EventLog.SourceExists(source))
                {
                    // 没有在指定的事件日志[LOG_NAME]里面存在指定的源
                    System.Diagnostics.EventLog.CreateEventSource(source, UnionMallSyncService.LOG_NAME);
                }
                // 向指定的事件日志写入日志项
                System.Diagnostics.EventLog.WriteEntry(source, message, GetLogEntryType(type), eventID, CATEGORY);
            }
            catch (System.Security.SecurityException)
            {
            }
        }

        /// <summary>
        /// Converts through the integer value: Warning (2) parses to EventLogEntryType.Warning,
        /// while a cast value such as (LogType)3 is not defined there and throws
        /// ApplicationException.
        /// </summary>
        private System.Diagnostics.EventLogEntryType GetLogEntryType(LogType type)
        {
            // 获得EventLogEntryType的类型引用
            Type typeEventLogEntryType = typeof(EventLogEntryType);

            // 确定EventLogEntryType是否定义了指定type的枚举常量
            if (Enum.IsDefined(typeEventLogEntryType, (int)type))
            {
                // 返回与EventLogEntryType中的指定type相等的值
                return (System.Diagnostics.EventLogEntryType)Enum.Parse(
                    typeEventLogEntryType, ((int)type).ToString());
            }

            // 构造异常信息
            StringBuilder message = new StringBuilder();

            message.Append("LogType类型无法转换为EventLogEntryType类型");
            message.AppendFormat("(LogType:{0})", type);

            // 抛出异常
            throw new ApplicationException(message.ToString());
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Nothing assigns components, so it stays null and only the base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a 10000 ms interval, so ticks come every 10 seconds, and names the service
        /// "Service1".
        /// </summary>
        private void InitializeComponent()
        {
            this.timer1 = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 10000;
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
            // 
            // Service1
            // 
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();

        }

    }
}
