/*
 * Writes error text and exception details to the Windows Application event log under a fixed event
 * source, and creates that source if it does not exist. The static constructor runs before either
 * logging method, so the source check happens once per process. Failures during setup and during
 * writing are all swallowed, so logging never throws into the caller.
 */
using System;
using System.Diagnostics;

namespace PriteTix
{
    /// <summary>
    /// デバックログ用クラス
    /// </summary>
    static class CDebugLog
    {
        private const string strComputerName = ".";                     //ログ記録のコンピュータ(何も無い場合はローカル・マシン)
        private const string strLog = "Application";
        private const string strSource = "WELVEVO";

        /// <summary>
        /// 静的コンストラクタ
        /// </summary>
        static CDebugLog()
        {
            // If registering the source fails, the empty catch still lets the class load, and
            // later writes then fail silently as well.
            try
            {
                if (EventLog.SourceExists(strSource, strComputerName) == false)
                {
                     EventSourceCreationData cData = new EventSourceCreationData(strSource, strLog);

                    EventLog.CreateEventSource(cData);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 例外発生時のログ作成 (UIMT内部用)
        /// </summary>
        /// <param name="cException">Exception</param>
        /// <param name="strOptionText">付加テキスト</param>
        internal static void EntryExceptionLog(Exception cException, string strOptionText = "")
        {
            try
            {
                // Message, caller text and stack trace go into one entry. A null exception throws
                // here, and the catch below absorbs it.
                string strText = string.Format("Exception Error:{0} Text:{1} StackTrace:{2}", cException.Message, strOptionText, cException.StackTrace);
                using (EventLog cLog = new EventLog(strLog, strComputerName, strSource))
                {
                    cLog.WriteEntry(strText, EventLogEntryType.Error);
                }
            }
            catch 
            {
                return;
            }
        }

        /// <summary>
        /// 文字列を、ログに記録 (UIMT内部用)
        /// </summary>
        /// <param name="strLogText">記録テキスト</param>
        internal static void EntryLog(string strLogText)
        {
            try
            {
                using (EventLog cLog = new EventLog(strLog, strComputerName, strSource))
                {
                    // Plain text is also recorded with the Error entry type.
                    cLog.WriteEntry(strLogText, EventLogEntryType.Error);
                }
            }
            catch
            {
                return;
            }
        }
    }
}
