// Stand-in for FlaUI.Core.Application on hosts without Windows: it is not FlaUI. Launch starts a
// real process; a process's main window is looked up on the stand-in desktop (Automation.cs).
using System;
using System.Diagnostics;
using System.Linq;
using FlaUI.Core.AutomationElements;

namespace FlaUI.Core
{
    public sealed class Application : IDisposable
    {
        private Application(int processId) => ProcessId = processId;

        public int ProcessId { get; }

        /// <summary>The stand-in desktop's processes need not run here, so nothing is checked.</summary>
        public static Application Attach(int processId) => new(processId);

        public static Application Launch(ProcessStartInfo startInfo)
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException($"{startInfo.FileName} did not start");
            Console.Error.WriteLine($"[stand-in] launched {startInfo.FileName} as pid {process.Id}");
            return new Application(process.Id);
        }

        /// <summary>The first top-level window of this process, else null; the desktop does not change by itself, so nothing waits.</summary>
        public Window? GetMainWindow(AutomationBase automation, TimeSpan? waitTimeout = null) =>
            automation.GetDesktop().FindAllChildren()
                .FirstOrDefault(w => w.Properties.ProcessId.Value == ProcessId)?.AsWindow();

        /// <summary>Holds no process handle, so there is nothing to release.</summary>
        public void Dispose() { }
    }
}
