/*
 * Runs the real service and GUI as separate Mono processes and checks them from outside: through
 * the service's log file, the GUI's log, and the window names read over Xlib. The first test
 * points the service at a private registry folder that turns on its file log, starts it with
 * mono-service, and reads its process id from the lock file. It then starts the GUI with the same
 * TMPDIR, so both use the same place for the service's pipes. The second test gives the GUI an
 * empty TMPDIR and expects the service-lost title. Both poll with WaitFor and clean up in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Valdano.Tests.Gui
{
    /// <summary>
    /// Starts Valdano.WusbLite.exe as the README does and watches it through the X display it draws
    /// on and the log that a file named LOG beside it turns on.
    /// </summary>
    public class GuiStartTests
    {
        /// <summary>
        /// The service and GUI executables are both looked for beside the assembly that holds
        /// MainForm, so the test output folder must contain them.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(Valdano.WusbLite.MainForm).Assembly.Location);
        /// <summary>
        /// The existence of this file is what switches the GUI's logging on; StartGui creates it
        /// empty and each test deletes it in finally.
        /// </summary>
        private static readonly string Log = Path.Combine(Folder, "LOG");

        [Fact]
        public void ShowsItsWindowAndRegistersWithTheRunningService()
        {
            // A GUID-named folder per run under the system temp path keeps this run's pipes, lock
            // file and registry apart from any other run's.
            string work = Path.Combine(Path.GetTempPath(), "wicenter-" + Guid.NewGuid().ToString("N"));
            string lockFile = Path.Combine(work, "service.lock");
            string serviceLog = Path.Combine(Folder, "Valdano.WiCenterService.log");
            // The service logs to a file when the registry (Mono keeps it in files) says so.
            string logging = Path.Combine(work, "registry", "LocalMachine", "software", "valdano", "belvonex", "logging");
            Directory.CreateDirectory(logging);
            File.WriteAllText(Path.Combine(logging, "values.xml"),
                "<values>\n<value name=\"LogToFile\" type=\"string\">True</value>\n</values>\n");
            // Removes the previous run's service log, so the start message waited for below can
            // only come from this run.
            File.Delete(serviceLog);
            // Zero means the lock file was never read, and the finally block then kills nothing.
            int pid = 0;
            Process gui = null;
            try
            {
                // -l: names the lock file into which mono-service writes the service's process id,
                // and -d: sets the service's working directory.
                ProcessStartInfo start = new ProcessStartInfo("mono-service",
                    string.Format("-l:{0} -d:{1} {2}", lockFile, Folder, Path.Combine(Folder, "Valdano.WiCenterService.exe")));
                start.UseShellExecute = false;
                // Mono's registry is redirected to the folder prepared above, so the service reads
                // LogToFile as True.
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(work, "registry");
                start.EnvironmentVariables["TMPDIR"] = work;
                // Only the launcher is waited for; the service's readiness is judged from its log,
                // and its process is reached later through the pid in the lock file.
                Process.Start(start).WaitForExit();
                Assert.True(WaitFor(() => File.Exists(serviceLog) && Read(serviceLog).Contains("WiCenterDaemon has successfully started.")),
                    "the service did not start");
                pid = int.Parse(File.ReadAllText(lockFile).Trim());

                gui = StartGui(work);
                // The log text is the assertion message, so a timeout shows what the GUI did log.
                Assert.True(WaitFor(() => ReadLog().Contains("WiCenterAPI.Client_ClientRegistered: Success")), ReadLog());
                List<string> windows = WindowNames();
                Assert.Contains("Wireless USB Manager", windows);
                Assert.Contains("Known Devices", windows);
                // The main window must carry the plain title, not the variant the GUI shows when
                // it has lost the service.
                Assert.DoesNotContain("Wireless USB Manager: service stopped", windows);
            }
            finally
            {
                Stop(gui);
                if (pid != 0)
                {
                    // kill sends its default signal; the wait then lasts until /proc no longer
                    // lists the pid, up to WaitFor's limit, and its result is ignored.
                    Process.Start("kill", pid.ToString()).WaitForExit();
                    WaitFor(() => !Directory.Exists("/proc/" + pid));
                }
                Directory.Delete(work, true);
                File.Delete(Log);
            }
        }

        [Fact]
        public void StartedWithoutTheServiceShowsTheServiceLostMessage()
        {
            // A temp folder of its own holds no service pipe.
            string work = Path.Combine(Path.GetTempPath(), "wicenter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            Process gui = null;
            try
            {
                gui = StartGui(work);
                Assert.True(WaitFor(() => WindowNames().Contains("Wireless USB Manager: service stopped")), ReadLog());
                Assert.Contains("Client failed to open the service IPC Channel", ReadLog());
            }
            finally
            {
                Stop(gui);
                Directory.Delete(work, true);
                File.Delete(Log);
            }
        }

        /// <summary>
        /// The GUI, with the temp folder (where the service's pipes are) given.
        /// </summary>
        private static Process StartGui(string tempFolder)
        {
            // Creating LOG turns the GUI's log on, and emptying it drops any earlier start's text,
            // so ReadLog sees only this process.
            File.WriteAllText(Log, string.Empty);
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Folder, "Valdano.WusbLite.exe"));
            start.UseShellExecute = false;
            start.WorkingDirectory = Folder;
            // The GUI finds the service only when this matches the TMPDIR the service was started
            // with.
            start.EnvironmentVariables["TMPDIR"] = tempFolder;
            return Process.Start(start);
        }

        private static void Stop(Process process)
        {
            if (process == null)
                return;
            // A process that has already ended is not killed again, but it is still waited on and
            // disposed.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            process.Dispose();
        }

        private static string ReadLog()
        {
            return Read(Log);
        }

        /// <summary>
        /// A log that its program still writes.
        /// </summary>
        private static string Read(string file)
        {
            // ReadWrite sharing lets the file open while the program writing it still holds it
            // open.
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 300 checks 100 ms apart, so about 30 seconds plus the time the checks take;
            // the condition is tried before the first sleep.
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// The names of all windows on the display; Mono names each control's window after its text.
        /// </summary>
        private static List<string> WindowNames()
        {
            List<string> names = new List<string>();
            // A null name opens the display named by the DISPLAY environment variable.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            Assert.NotEqual(IntPtr.Zero, display);
            // A window that closes while it is read gives an X error, which by default ends the
            // process; meanwhile such errors are ignored.
            IntPtr previousHandler = XSetErrorHandler(IgnoreError);
            try
            {
                // The walk starts at the root, so windows of every client on the display are
                // listed, not only the GUI's.
                AddNames(display, XDefaultRootWindow(display), names);
            }
            finally
            {
                XCloseDisplay(display);
                XSetErrorHandler(previousHandler);
            }
            return names;
        }

        private static void AddNames(IntPtr display, IntPtr window, List<string> names)
        {
            IntPtr name, root, parent, children;
            int count;
            // XFetchName returns nonzero when it found a name; the string Xlib allocated is copied
            // and then freed.
            if (XFetchName(display, window, out name) != 0 && name != IntPtr.Zero)
            {
                names.Add(Marshal.PtrToStringAnsi(name));
                XFree(name);
            }
            // For a window that has gone since it was found, XQueryTree returns zero, and its
            // subtree is skipped.
            if (XQueryTree(display, window, out root, out parent, out children, out count) == 0)
                return;
            for (int i = 0; i < count; i++)
                AddNames(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), names);
            if (children != IntPtr.Zero)
                XFree(children);
        }

        private delegate int XErrorHandler(IntPtr display, IntPtr error);

        /// <summary>
        /// Returning 0 ignores the error; keeping the delegate in a static field stops it from
        /// being collected while Xlib holds its function pointer.
        /// </summary>
        private static readonly XErrorHandler IgnoreError = (display, error) => 0;

        [DllImport("libX11.so.6")]
        private static extern IntPtr XSetErrorHandler(XErrorHandler handler);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XSetErrorHandler(IntPtr handler);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);

        [DllImport("libX11.so.6")]
        private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XFree(IntPtr data);
    }
}
