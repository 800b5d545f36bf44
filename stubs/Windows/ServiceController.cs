// Stand-in for System.ServiceProcess.ServiceController, the Windows service control manager's client.
// Mono's ServiceController throws NotImplementedException from Status, which ServiceCommunicator.Instance()
// does not catch. Here a service named N is the program N.exe in the calling program's folder; it is
// Running while N.pid in the temporary folder holds the id of a live process, which the service writes
// once it can be called and removes when it stops.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// The states of a service that ServiceCommunicator asks for
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    /// <summary>
    /// Starts a service program and tells whether it runs
    /// </summary>
    public class ServiceController
    {
        private string _name;
        private Process _process;

        public ServiceController(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Running while the service's pid file names a live process, else Stopped
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    int id = int.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), _name + ".pid")).Trim());
                    if (!Process.GetProcessById(id).HasExited)
                    {
                        return ServiceControllerStatus.Running;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("ServiceController: " + _name + " is not running: " + e.Message);
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Starts the service program, which ends with the program that started it
        /// </summary>
        public void Start()
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _name + ".exe");
            if (!File.Exists(program))
            {
                throw new InvalidOperationException("Service " + _name + " was not found: there is no " + program);
            }

            ProcessStartInfo info = new ProcessStartInfo(program);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            _process = Process.Start(info);
        }

        /// <summary>
        /// Waits until the service has the given status
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(100);
            }
        }

        public void Close()
        {
        }
    }
}
