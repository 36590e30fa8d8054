using System;
using Melnotro.Components;

namespace RaltaDex
{
    /// <summary>
    /// Журналы работы и ошибок, настроенные в BHSettings.
    /// </summary>
    public class MyLogs
    {
        private BHSettings.BHSettings settings;
        private BHLogging logJob;
        private BHLogging logError;

        /// <summary>
        /// The result of opening the logs is not kept here. Calling InitialLogs again reports it
        /// and replaces both log objects.
        /// </summary>
        public MyLogs(BHSettings.BHSettings settings)
        {
            this.settings = settings;
            bool isErrorLog, isJobLog;
            InitialLogs(out isErrorLog, out isJobLog);
        }

        /// <summary>
        /// Открывает журналы, включённые в настройках.
        /// </summary>
        /// <param name="isErrorLog">false - журнал ошибок включён, но не открылся</param>
        /// <param name="isJobLog">false - журнал работы включён, но не открылся</param>
        /// <returns>null - все включённые журналы открыты, иначе причина</returns>
        public string InitialLogs(out bool isErrorLog, out bool isJobLog)
        {
            string state = null;
            logError = settings.InitializationLogsError();
            logJob = settings.InitialisationLogsJob();

            // A log that is switched off counts as fine even though its object is null. Example:
            // with cbPathLogsError off, isErrorLog is true.
            isErrorLog = logError != null || !Convert.ToBoolean(settings.GetValue("cbPathLogsError", false));
            if (!isErrorLog)
            {
                // State starts as null, and += treats null as empty. Each failed log adds one line
                // that starts with "\n", matching MyCheckClass messages.
                state += "\nЖурнал ошибок - \"" + settings.GetValue("tbSettings_PathLogsError", "") + "\"";
            }

            isJobLog = logJob != null || !Convert.ToBoolean(settings.GetValue("cbPathLogsJob", false));
            if (!isJobLog)
            {
                state += "\nЖурнал работы - \"" + settings.GetValue("tbSettings_PathLogsWork", "") + "\"";
            }
            return state;
        }

        /// <summary>
        /// Запись в журнал работы.
        /// </summary>
        public void WriteMessageInLogJob(string message)
        {
            // Records are silently dropped while the log is not open.
            if (logJob != null)
            {
                logJob.MakeRecord(message);
            }
        }

        /// <summary>
        /// Запись в журнал ошибок.
        /// </summary>
        public void WriteMessageInLogError(string message)
        {
            if (logError != null)
            {
                logError.MakeRecord(message);
            }
        }
    }
}
