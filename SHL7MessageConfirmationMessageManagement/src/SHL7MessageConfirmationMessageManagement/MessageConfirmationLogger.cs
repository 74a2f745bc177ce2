/*
 * Writes messages to the Windows event log with a severity, and skips every write while LogEnabled
 * is false. The plain and timed log overloads both end in logInfo, so they always record
 * Information entries, while logError and logWarning choose their own type. Each write gets a
 * fresh EventLog from GetLog, which registers the event source under a custom log the first time.
 * It then writes one entry and closes the log. The timed overload appends the span between two
 * instants, written as hours:minutes:seconds.milliseconds.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace SHL7MessageConfirmationMessageManagement
{
    public class MessageConfirmationLogger
    {
        private EventLog eventLog;       
        /// <summary>
        /// True unless a caller turns it off; when false, every overload returns without touching
        /// the event log.
        /// </summary>
        private bool logEnabled = true;//Defaut

        public bool LogEnabled
        {
            get { return this.logEnabled; }
            set { this.logEnabled = value; }
        }

        public MessageConfirmationLogger()
        {
            eventLog = new EventLog();
            eventLog.Log = "Application";
            eventLog.Source = "Listener-TELNORIA Relais";
        }

        public void log(string strMessage)
        {
            logInfo(strMessage);
        }

        public void log(string strMessage, DateTime debut, DateTime fin)
        {
            log(strMessage + ". Durée: " + diffMinutes(debut, fin));
        }

        public void logInfo(string strMessage)
        {
            log(strMessage, EventLogEntryType.Information);
        }

        public void logError(string strMessage)
        {
            log(strMessage, EventLogEntryType.Error);
        }

        public void logWarning(string strMessage)
        {
            log(strMessage, EventLogEntryType.Warning);
        }

        public void log(string strMessage, EventLogEntryType EvType)
        {
            if (LogEnabled)
            {
                // A new EventLog is opened for each entry and closed right after the write, so no
                // handle is held between calls.
                EventLog log = GetLog(logType.custom);
                log.WriteEntry(strMessage, EvType);
                log.Close();
            }
        }		

        enum logType {application = 1, custom = 2}

        private EventLog GetLog(logType lgType)
        {
            EventLog log;

            //Chaque type de log (application ou custom) est associé à une source différente
            if (lgType == logType.application)
            {
                if (!EventLog.SourceExists("Application-TELNORIARelais"))
                {
                    EventLog.CreateEventSource("Application-TELNORIARelais", "Application");
                }
                log = new EventLog("Application", Dns.GetHostName(), "Application-TELNORIARelais");

                return log;
            }
            else
            {
                // Registering a source with CreateEventSource needs administrative rights; a
                // process without them gets an exception here, and log does not catch it, so it
                // reaches the caller.
                if (!EventLog.SourceExists("Listener-TELNORIARelais-MessageConfirmation"))
                {
                    // Only this branch is used by log, so entries go to the TELNORIARelais log, not
                    // to Application.
                    EventLog.CreateEventSource("Listener-TELNORIARelais-MessageConfirmation", "TELNORIARelais");
                }

                log = new EventLog("TELNORIARelais", Dns.GetHostName(), "Listener-TELNORIARelais-MessageConfirmation");

                return log;
            }
        }

        private string diffMinutes(DateTime debut, DateTime fin)
        {
            // Hours include whole days; milliseconds have three digits, e.g. 1 min 5.042 s gives
            // "0:1:5.042".
            TimeSpan span = fin - debut;
            return (int)span.TotalHours + ":" + span.Minutes + ":" + span.Seconds + "." + span.Milliseconds.ToString("000");
        }	
	}
}
