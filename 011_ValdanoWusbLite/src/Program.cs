/*
 * Entry point of the tray manager. It parses command-line switches, then lets CheckPrevious hand
 * the request to an already running copy through broadcast window messages, guarded by a named
 * mutex. Only the first instance sets up logging and UI strings, refuses to run when the
 * registry's recorded OS version differs from the current one on versions below 10, and runs
 * MainFormContext. The registered message ids kept here are read by MainFormContext to react to
 * maximize, close and open-tab requests.
 */
using System;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;

namespace Valdano.WusbLite
{
  static class Program
  {
    /// <summary>
    /// Zero until CheckPrevious registers the messages. Every process that registers the same
    /// string gets the same id, which is how separate instances agree on them.
    /// </summary>
    public static int MaximizeId = 0;
    public static int CloseId = 0;
    public static int OpenTabMsgId = 0;

    static string m_uniqueIdentifier = "1F477CAF-A23F-434d-94B4-89AF0B81331F";
    /// <summary>
    /// Kept in a static field so the mutex, and its ownership, last for the whole run of the first
    /// instance.
    /// </summary>
    static Mutex m_Mutex;

    [STAThread]
    static void Main(string[] args)
    {
      bool isMinimized = false;
      bool forceClose = false;
      bool openTab = false;
      int tabPage = -1;

      MainFormContext appContext = null;

      if (args != null)
      {
        for (int i = 0; i < args.Length; i++)
        {
          string arg = args[i];

          if (String.Equals(arg, "/MINIMIZE", StringComparison.OrdinalIgnoreCase))
          {
            isMinimized = true;
          }
          else if (String.Equals(arg, "/close", StringComparison.OrdinalIgnoreCase))
          {
            forceClose = true;
          }
          else if (arg.StartsWith("/tab", StringComparison.OrdinalIgnoreCase))
          {
            if (i + 1 < args.Length)
              int.TryParse(args[i + 1], out tabPage);
            // /tab takes the next argument as the page. openTab becomes true only for pages 1 to
            // 4, so "/tab 7", a missing number or a non-numeric one leaves it false.
            openTab = ((tabPage > 0) && (tabPage < 5));
          }
        }
      }

      // A false result means another instance received the request, or /close was sent, so this
      // process ends without any UI.
      if (CheckPrevious(forceClose, openTab, tabPage))
      {
        /* Advance, onto our work, setup the application. */
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // start the logger

        try
        {
          // A file named LOG beside the executable turns on informational logging to that file and
          // to the debugger. Without it, only warnings and above are kept, and nothing is written
          // to either.
          if (File.Exists(Path.Combine(Application.StartupPath, "LOG")))
          {
            Logging.MinimumMessageLevel = MessageLevel.Informational;
            Logging.LogFileName = Path.Combine(Application.StartupPath, "LOG");
            Logging.WriteToFile = true;
            Logging.WriteToDebugger = true;
          }
          else
          {
            Logging.MinimumMessageLevel = MessageLevel.Warning;
            Logging.WriteToFile = false;
            Logging.WriteToDebugger = false;
          }

          Logging.CatchExceptions = true;
          Logging.AllowTcpClients = false;
          Logging.ShowExceptionErrorReport = false;
          Logging.DisplayCallingMethod = false;
        }
        catch (Exception)
        {
        }

        try
        {
          Logging.Start();
        }
        catch (Exception)
        {
        }

        // setup UI strings

        try
        {
          CompactWusbStringsHelper.Start();
        }
        catch (Exception)
        {
        }
        
        try
        {
          RegistryKey uwbService = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valdano\BelvoNex", RegistryKeyPermissionCheck.ReadSubTree);

          if (uwbService != null)
          {
            // read the OS variables

            object insOSMajor = uwbService.GetValue("InstalledOsMajorVersion");
            object insOSMinor = uwbService.GetValue("InstalledOsMinorVersion");

            if ((insOSMajor != null) && (insOSMinor != null))
            {
              int iMajor = Convert.ToInt32(insOSMajor);
              int iMinor = Convert.ToInt32(insOSMinor);

              int curMinor;
              int curMajor;

              // If the WMI query fails, both values stay 0. That differs from any recorded version
              // and is below 10, so the error box is shown.
              GetOsVersion(out curMajor, out curMinor);

              // Example: a recorded 6.1 with a current 6.2 shows the error and exits. A recorded
              // 6.1 with a current 10.0 continues, because a major version of 10 is not below 10.
              if ((iMajor != curMajor) || (iMinor != curMinor))
              {
                if (curMajor < 10) //default behavior, so track behavior
                {
                  MessageBox.Show(CompactWusbStringsHelper.GetStringFormatted(CompactWusbStrings.Application_Os_Change, curMajor, curMinor, iMajor, iMinor),
                    CompactWusbStringsHelper.GetString(CompactWusbStrings.Application_Name) + ": Upgrade needed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                  return;
                }
              }
            }

            uwbService.Close();
          }
        }
        catch (Exception x)
        {
          Logging.Add(x);
        }
        
        // actually start the UI

        appContext = new MainFormContext(isMinimized, openTab, tabPage);

        // Started is false when a close request arrived while the context was waiting for the
        // service, so the message loop is skipped and the process exits.
        if (appContext.Started == true)
        {
          Application.Run(appContext);
        }

        try
        {
          Logging.Stop();
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Takes the Version string from Win32_OperatingSystem (the last result if there are several)
    /// and splits it on runs of non-digits, so "10.0.19045" gives major 10 and minor 0. Any failure
    /// leaves both values at 0.
    /// </summary>
    static void GetOsVersion(out int major, out int minor)
    {
      major = 0;
      minor = 0;
      ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");

      try
      {
        string Version = null;
        
        foreach (ManagementObject OS in searcher.Get())
        {
          Version = OS["Version"].ToString();
          OS["Caption"].ToString();
        }

        string[] AllVersion = Regex.Split(Version, @"\D+");
        major = int.Parse(AllVersion[0]);
        minor = int.Parse(AllVersion[1]);
      }
      catch
      {
      }
    }

    #region Weirdo Startup 'CheckPrevious' BlackMagic
    // Everything past this regionis basically just copy and pasted boilerplate code

    static bool CheckPrevious(bool forceClose, bool openTab, int tabPage)
    {
      // Created without ownership; ownership comes only from a successful WaitOne below.
      m_Mutex = new Mutex(false, m_uniqueIdentifier);

      // these two messages are somehow used in other projects, eventhough they arn't referenced in this 1
      // in the future we should probably make some kind of API for sending/recieving them
      MaximizeId = User32.RegisterWindowMessage("180FD13A-2842-404f-82F9-6B1A76175743");
      CloseId = User32.RegisterWindowMessage("5B553589-1D89-4d0c-863C-DFD552892DCC");
      OpenTabMsgId = User32.RegisterWindowMessage("9FE47E1F-32F9-425a-8083-2D89A7BACA13");

      // For /close, the close id is posted to the other top-level windows, then the mutex is
      // polled about every 100 ms for up to 10 seconds. Acquiring it means the running copy has
      // released it. In every case this process returns false and exits.
      if (forceClose == true)
      {
        // send the close message and wait until we have exclusive access to the mutex
        MessageTargets recipients = MessageTargets.Others;
        User32.BroadcastSystemMessage(BroadcastFlags.BSF_POSTMESSAGE | BroadcastFlags.BSF_FORCEIFHUNG, ref recipients, Convert.ToUInt32(CloseId), IntPtr.Zero, IntPtr.Zero);

        AccurateTimer t = new AccurateTimer();

        try
        {
          t.StartTimer();

          // wait for 10 seconds to again own the resoure
          while (t.HasTimerElapsed(10 * 1000) == false)
          {
            if (m_Mutex.WaitOne(1, true))
              break;
            else
              System.Threading.Thread.Sleep(100);
          }

          // the process should be closed at this point
        }
        catch (Exception)
        {
        }

        return false;
      }

      // A 1 ms wait that fails means another instance owns the mutex.
      if (m_Mutex.WaitOne(1, true) == false)
      {
        // notify the already running process that should put its main window on top
        // this also remove the process form the system tray, if it was there
        
        MessageTargets recipients = MessageTargets.Others;
        // BSF_POSTMESSAGE queues the message without waiting for replies. The tab page travels in
        // wParam, which is where MainFormContext reads it.
        User32.BroadcastSystemMessage(BroadcastFlags.BSF_POSTMESSAGE | BroadcastFlags.BSF_FORCEIFHUNG, ref recipients, Convert.ToUInt32(MaximizeId), IntPtr.Zero, IntPtr.Zero);

        if (openTab)
        {
          User32.BroadcastSystemMessage(BroadcastFlags.BSF_POSTMESSAGE | BroadcastFlags.BSF_FORCEIFHUNG, ref recipients, Convert.ToUInt32(OpenTabMsgId), new IntPtr(tabPage), IntPtr.Zero);
        }

        return false;
      }

      return true;
    }

    #endregion Magic
  }
}
