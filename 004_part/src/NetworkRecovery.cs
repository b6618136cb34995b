/*
 * Removes a fixed set of Windows Filtering Platform filters and stops a group of matching
 * processes to restore network access. Main checks elevation, optionally waits, opens a filter
 * engine session, and then either reports filter status (--check) or runs Recover, closing the
 * session once it is open. Recover stops the processes, deletes the keyed filters in one
 * transaction, confirms through Status that the probed filters are gone, and writes a timestamp
 * flag file. Check turns any nonzero API result into an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
internal static class NetworkRecovery
{
    /// <summary>
    /// The code treats this result as "filter not present" and tolerates it wherever a key is
    /// looked up or deleted.
    /// </summary>
    private const uint Missing = 0x80320003;
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    private static extern uint FwpmEngineOpen0(string server,uint authentication,IntPtr identity,IntPtr session,out IntPtr engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(IntPtr engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionBegin0(IntPtr engine,uint flags);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionCommit0(IntPtr engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionAbort0(IntPtr engine);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterDeleteByKey0(IntPtr engine,ref Guid key);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterGetByKey0(IntPtr engine,ref Guid key,out IntPtr filter);
    [DllImport("fwpuclnt.dll")]
    private static extern void FwpmFreeMemory0(ref IntPtr pointer);
    /// <summary>
    /// Only the last two GUID bytes vary: Key(2,5) ends in 2 and 5. The checked casts throw
    /// OverflowException for values outside 0 to 255.
    /// </summary>
    private static Guid Key(int family,int role)
    {return new Guid(0x96A12DB4,0x87C9,0x40A4,0xA5,0x5D,0xD8,0xF3,0x71,0x89,checked((byte)family),checked((byte)role));}
    private static void Check(uint result)
    {if(result!=0)throw new InvalidOperationException("WFP error 0x"+result.ToString("X8"));}
    /// <summary>
    /// Builds a bitmask from the role-0 filter of each of the four families. For example, filters
    /// present for families 0 and 2 give 1|4 = 5. Roles 1 to 6 are not probed.
    /// </summary>
    private static int Status(IntPtr engine)
    {int value=0;
     for(int f=0;f<4;f++)
     {Guid key=Key(f,0);
      uint result=FwpmFilterGetByKey0(engine,ref key,out IntPtr filter);
      // A successful lookup allocates the filter structure, so it is freed right after setting the
      // bit.
      if(result==0){value|=1<<f;FwpmFreeMemory0(ref filter);}
      else if(result!=Missing)Check(result);
     }
     return value;
    }
    /// <summary>
    /// Returns null when the module path cannot be read, for example when access is denied or the
    /// process has exited. Callers then skip that process.
    /// </summary>
    private static string DirectoryOf(Process process)
    {try{return Path.GetDirectoryName(process.MainModule.FileName);}
     catch(System.ComponentModel.Win32Exception){return null;}
     catch(InvalidOperationException){return null;}
    }
    private static void StopJService()
    {var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     foreach(string name in new[]{"zalviNex","zalvinex_client","zalvinex-desktop"})
      foreach(Process process in Process.GetProcessesByName(name))
       using(process)
       {string directory=DirectoryOf(process);
        // A directory counts only if it holds zalviNex.exe or zalvinex_client.exe together with
        // zalvinex-desktop.exe. The second pass kills only processes from these directories, so
        // same-named programs elsewhere survive.
        if(directory!=null&&(File.Exists(Path.Combine(directory,"zalviNex.exe"))
           ||File.Exists(Path.Combine(directory,"zalvinex_client.exe")))
           &&File.Exists(Path.Combine(directory,"zalvinex-desktop.exe")))
         directories.Add(directory);
       }
     // The second pass also covers two extra names, but only in directories accepted by the first
     // pass.
     foreach(string name in new[]{"zalviNex","zalvinex_client","zalvinex-desktop","zalvinexcore","sing-box"})
      foreach(Process process in Process.GetProcessesByName(name))
       using(process)
       {string directory=DirectoryOf(process);
        if(directory==null||!directories.Contains(directory))continue;
        try{if(!process.HasExited)
            {process.Kill();
             if(!process.WaitForExit(5000))throw new InvalidOperationException("zalviNex process did not stop");
            }
        }catch(InvalidOperationException){if(!process.HasExited)throw;}
       }
    }
    private static void Recover(IntPtr engine)
    {StopJService();
     // All 28 deletions (4 families × 7 roles) share one transaction. Any error other than a
     // missing filter aborts it, so either all the deletions commit or none do.
     Check(FwpmTransactionBegin0(engine,0));
     try
     {for(int f=0;f<4;f++)
       for(int r=0;r<7;r++)
       {Guid key=Key(f,r);
        uint result=FwpmFilterDeleteByKey0(engine,ref key);
        if(result!=Missing)Check(result);
       }
      Check(FwpmTransactionCommit0(engine));
     }
     catch{FwpmTransactionAbort0(engine);throw;}
     // The check after commit only re-probes the role-0 keys via Status.
     if(Status(engine)!=0)throw new InvalidOperationException("Protection filters remain");
     string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"zalviNex","Windows");
     Directory.CreateDirectory(directory);
     // The flag content is the current UTC time in round-trip "O" format.
     File.WriteAllText(Path.Combine(directory,"emergency-recovery.flag"),DateTime.UtcNow.ToString("O"));
    }
    [STAThread]
    public static int Main(string[] args)
    {bool check=args.Contains("--check");
     bool silent=args.Contains("--silent");
     try
     {bool elevated=new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
      // --check can run without elevation. Otherwise an unelevated run exits with 2 when silent,
      // or relaunches itself through the "runas" verb and returns 0 without waiting.
      if(!check&&!elevated)
      {if(silent)return 2;
       var start=new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
       {UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden,Arguments=string.Join(" ",args)};
       Process.Start(start);return 0;
      }
      // The delay must be 30 to 300 seconds, or the exit code is 3. For example, "--rollback-after
      // 60" sleeps 60000 ms before the engine is opened.
      int delayIndex=Array.IndexOf(args,"--rollback-after");
      if(delayIndex>=0)
      {if(delayIndex+1>=args.Length||!int.TryParse(args[delayIndex+1],out int seconds)
          ||seconds<30||seconds>300)return 3;
       Thread.Sleep(seconds*1000);
      }
      IntPtr engine;
      Check(FwpmEngineOpen0(null,10,IntPtr.Zero,IntPtr.Zero,out engine));
      try
      {if(check)return Status(engine)==0?0:10;
       Recover(engine);
      }
      finally{FwpmEngineClose0(engine);}
      if(!silent)MessageBox.Show("محافظت جی\u200Cسرویس برداشته شد.\nبرنامه بسته شده است؛ می\u200Cتوانی آن را دوباره باز کنی.\n\nاگر اینترنت هنوز قطع است، پراکسی یا VPN دیگری را بررسی کن.",
        "بازیابی اینترنت جی\u200Cسرویس",MessageBoxButtons.OK,MessageBoxIcon.Information,
        MessageBoxDefaultButton.Button1,MessageBoxOptions.RightAlign|MessageBoxOptions.RtlReading);
      return 0;
     }
     catch(Exception exception)
     {if(!silent&&!check)MessageBox.Show("بازیابی انجام نشد.\nاین ابزار را با Run as administrator اجرا کن.\n\n"+exception.Message,
       "بازیابی اینترنت جی\u200Cسرویس",MessageBoxButtons.OK,MessageBoxIcon.Error,
       MessageBoxDefaultButton.Button1,MessageBoxOptions.RightAlign|MessageBoxOptions.RtlReading);
      // Any failure exits with 1. The error dialog is suppressed in both silent and check modes.
      return 1;
     }
    }
}
