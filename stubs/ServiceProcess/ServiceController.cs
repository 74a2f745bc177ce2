// Stand-in for the Windows service control manager as System.ServiceProcess.ServiceController
// sees it: Mono's throws NotImplementedException on Linux. For SHServiceManager only (its folder
// is put on MONO_PATH by the start command). A service is the program named by the appSetting
// that bears the service's name; it runs under mono-service, and its state is read from
// mono-service's lock file beside the program (the file holds the process id). Like the
// framework's controller, it keeps the status it read until Refresh (WaitForStatus refreshes).
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        public string ServiceName { get; set; }

        private string Program
        {
            get
            {
                string path = ConfigurationManager.AppSettings[ServiceName];
                if (path == null)
                    throw new InvalidOperationException("Service inconnu: " + ServiceName);
                return Path.GetFullPath(path.Replace('\\', '/'));
            }
        }

        private string LockFile
        {
            get { return Program + ".lock"; }
        }

        private ServiceControllerStatus? m_status;

        public ServiceControllerStatus Status
        {
            get
            {
                if (m_status == null)
                    m_status = ProcessId() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                return m_status.Value;
            }
        }

        public void Refresh()
        {
            m_status = null;
        }

        public void Start()
        {
            if (ProcessId() > 0)
                throw new InvalidOperationException("Le service " + ServiceName + " est déjà démarré");
            // A lock file left by a process that died would stop mono-service from starting.
            File.Delete(LockFile);
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:" + LockFile + " -d:" + Path.GetDirectoryName(Program) + " " + Program);
            start.UseShellExecute = false;
            start.EnvironmentVariables.Remove("MONO_PATH");
            Process.Start(start).WaitForExit();
        }

        public void Stop()
        {
            int pid = ProcessId();
            if (pid <= 0)
                throw new InvalidOperationException("Le service " + ServiceName + " n'est pas démarré");
            Process.Start("kill", pid.ToString()).WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Le service " + ServiceName + " n'a pas atteint l'état " + desiredStatus);
                Thread.Sleep(250);
            }
        }

        private int ProcessId()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                return Process.GetProcessById(pid).HasExited ? 0 : pid;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
