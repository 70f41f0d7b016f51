/*
 * Runs as a privileged helper whose mode is chosen by the command line: verify and silently run a
 * staged installer, recover a relaunch of the installed application, or bootstrap, monitor and
 * display installation progress. Before reading the staging folder, the JSON plan, an executable
 * or a result file, most modes use Protected to reject reparse points, untrusted owners and write
 * grants to untrusted SIDs. Jobs are named by a 32-digit lowercase hex id, and the processes
 * exchange state through id-named JSON files in the staging folder. A global mutex keeps the
 * install and relaunch-recovery modes from running at once. The installed application is started
 * in the user's session with that session's token, and counts as ready only when it answers over a
 * named pipe served by its own process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

static class AlreFen
{
  /// <summary>
  /// Main and RecoverRelaunch both wait on this mutex, so an install and a relaunch recovery never
  /// overlap; the Global prefix puts it in the machine-wide namespace, visible from every session.
  /// </summary>
  const string MutexName = @"Global\EvviTro.SoftwareInstallation";
  /// <summary>
  /// Trusted accepts this SID only when its application flag is set, which callers pass for the
  /// installed application's folder and files.
  /// </summary>
  const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
  /// <summary>
  /// The serializer rejects JSON text longer than this, and callers also check file lengths before
  /// parsing.
  /// </summary>
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32768 };
  [DllImport("wtsapi32.dll", SetLastError=true)] static extern bool WTSQueryUserToken(uint session, out IntPtr token);
  [DllImport("userenv.dll", SetLastError=true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
  [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr environment);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string folder, ref Startup startup, out ProcessInfo process);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
  /// <summary>
  /// ReadApplicationReady uses this to confirm that the pipe it connected to is served by the
  /// process it is probing.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError=true)]
  static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);
  /// <summary>
  /// EnableSessionPrivileges clears the last error before AdjustTokenPrivileges, so a nonzero value
  /// read afterwards comes from that call.
  /// </summary>
  [DllImport("kernel32.dll")] static extern void SetLastError(uint error);
  [DllImport("kernel32.dll", SetLastError=true)] static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetExitCodeProcess(IntPtr process, out uint code);
  [DllImport("advapi32.dll", SetLastError=true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);
  [DllImport("advapi32.dll", SetLastError=true)] static extern bool AdjustTokenPrivileges(IntPtr token, bool disable, ref TokenPrivileges privileges, uint length, IntPtr previous, IntPtr returned);
  /// <summary>
  /// CreateFileW under a descriptive name; only WithRestoredExecutable opens paths with it, and it
  /// keeps the handles open while it checks and launches.
  /// </summary>
  [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern SafeFileHandle OpenRollbackPath(string path, uint access, uint share,
    IntPtr attributes, uint disposition, uint flags, IntPtr template);
  [DllImport("kernel32.dll", SetLastError=true)]
  static extern bool GetFileInformationByHandle(SafeFileHandle handle, out RollbackFileInfo info);
  [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
  [DllImport("advapi32.dll", SetLastError=true)]
  static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr buffer,
    int size, out int needed);
  [DllImport("kernel32.dll", SetLastError=true)]
  static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern bool Process32FirstW(IntPtr snapshot, ref ProgressProcessEntry entry);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern bool Process32NextW(IntPtr snapshot, ref ProgressProcessEntry entry);

  /// <summary>
  /// The progress modes are tried first, then --self-test, then --reopen-installed. Otherwise the
  /// single argument must be a job id. Returns 87 for bad arguments or plan values, 740 when not
  /// running as system, 5 when the executable is in the wrong place, 13 on size or hash mismatch,
  /// 1618 when the mutex is not obtained, 1603 for any exception, and otherwise the installer's
  /// exit code.
  /// </summary>
  [STAThread] static int Main(string[] args)
  {
    int progressExit;
    if (ProgressCommand(args, out progressExit)) return progressExit;
    if (args.Length==1 && args[0]=="--self-test") {
      // Checks ValidId with a valid 32-letter id and a path-traversal string, then prints fixed
      // capability JSON without touching the plan or the installer.
      if (!ValidId(new string('a',32)) || ValidId("../../x")) return 87;
      Console.WriteLine(@"{""ready"":true,""protectedHandoff"":true,""userSessionRelaunch"":true,""installerExecuted"":false}");
      return 0;
    }
    try {
      // Recovery mode needs exactly two arguments; any other count falls through to the single-id
      // check and returns 87.
      if (args.Length==2 && args[0]=="--reopen-installed" && ValidId(args[1]))
        return RecoverRelaunch(args[1]);
      if (args.Length!=1 || !ValidId(args[0])) return 87;
      if (!WindowsIdentity.GetCurrent().IsSystem) return 740;
      string id=args[0];
      string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"EvviTro","Software");
      // The parent of the staging folder is checked first, then the folder itself, so no file
      // inside is trusted through a reparse point or a writable ancestor.
      Protected(Path.GetDirectoryName(root), false);
      Protected(root);
      string self=Process.GetCurrentProcess().MainModule.FileName;
      // The running image must be exactly Updater-<id>.exe in the staging folder, compared
      // case-insensitively after GetFullPath, so one updater copy serves only its own job.
      if (!string.Equals(Path.GetFullPath(self), Path.Combine(root,"Updater-"+id+".exe"), StringComparison.OrdinalIgnoreCase)) return 5;
      Protected(self);
      string plan=Path.Combine(root,id+".update.json");
      Protected(plan);
      // The length is checked before reading, so an oversized plan is never loaded; a missing key
      // below throws and ends in 1603.
      if (new FileInfo(plan).Length>32768) return 87;
      var value=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(plan,Encoding.UTF8));
      string expected=Convert.ToString(value["sha256"]);
      string sid=Convert.ToString(value["sid"]);
      int session=Convert.ToInt32(value["session"]);
      // The hash must be 64 lowercase hex digits, and the SID must be S-1 followed by two to
      // thirteen numeric parts (for example S-1-5-18), with a positive session.
      if (!Regex.IsMatch(expected,"^[a-f0-9]{64}$") || !Regex.IsMatch(sid,@"^S-1-(?:[0-9]+-){1,12}[0-9]+$") || session<=0) return 87;
      string installer=Path.Combine(root,id+".exe");
      Protected(installer);
      // The mutex is created unowned and waited on for up to two minutes. An
      // AbandonedMutexException still hands ownership to this thread, so it is treated as
      // acquired.
      using (Mutex owner=new Mutex(false,MutexName)) {
        bool locked=false;
        try { locked=owner.WaitOne(120000); }
        catch (AbandonedMutexException) { locked=true; }
        if (!locked) return 1618;
        try {
          // The size must equal the plan's bytes value before hashing. The hash is formatted as
          // lowercase hex without dashes, the same form the regex above requires of the expected
          // value.
          using (FileStream stream=new FileStream(installer,FileMode.Open,FileAccess.Read,FileShare.Read)) {
            if (stream.Length!=Convert.ToInt64(value["bytes"])) return 13;
            using (SHA256 sha=SHA256.Create()) {
              string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
              if (actual!=expected) return 13;
            }
          }
          Thread.Sleep(2000);
          int exit;
          // The installer gets fixed silent arguments and no window, and the wait has no timeout.
          using (Process process=Process.Start(new ProcessStartInfo {
            FileName=installer,Arguments="/S /allusers",
            UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root
          })) { process.WaitForExit(); exit=process.ExitCode; }
          // Exit 0 and exit 3010 both count as installed at first, but only 3010 sets
          // rebootRequired. The version is copied from the plan.
          var result=new Dictionary<string,object>{{"id",id},{"state",exit==0||exit==3010?"installed":"failed"},{"exitCode",exit},{"rebootRequired",exit==3010},{"version",value["version"]},{"finishedAt",DateTime.UtcNow.ToString("o")}};
          string installedRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"EvviTro");
          string installedApp=Path.Combine(installedRoot,"EvviTro.exe");
          bool filesUpdated=false;
          try {
            Protected(installedRoot,true);
            Protected(installedApp,true);
            // filesUpdated becomes true only when the installed executable and its folder pass the
            // application ACL check and its ProductVersion matches the plan through SameVersion;
            // any exception leaves it false.
            filesUpdated=SameVersion(FileVersionInfo.GetVersionInfo(installedApp).ProductVersion,Convert.ToString(value["version"]));
          } catch {}
          result["filesUpdated"]=filesUpdated;
          result["reopened"]=false;
          // The state is downgraded even after a zero exit, because the installed files do not
          // carry the requested version.
          if (!filesUpdated) result["state"]="failed";
          // Only exit 0 with updated files relaunches, so a 3010 result leaves the application
          // closed until RecoverRelaunch or a reboot.
          if (CanReopenInstallation(exit,filesUpdated)) {
            try {
              // Relaunch may call this delegate up to three times with sleeps in between, so the
              // ACLs are checked again before each StartUser.
              RelaunchResult relaunch=Relaunch(delegate() {
                Protected(installedRoot,true);
                Protected(installedApp,true);
                return StartUser(session,sid,installedApp,installedRoot,"--background-update");
              },Thread.Sleep);
              result["reopened"]=relaunch.Started;
              result["relaunchAttempts"]=relaunch.Attempts;
              if (relaunch.Started) result["relaunchProcessId"]=relaunch.ProcessId;
              else RelaunchFailure(result,relaunch.Error);
            } catch (Exception error) {
              result["reopened"]=false;
              RelaunchFailure(result,error);
            }
          }
          // Written without a byte order mark whether the install succeeded or not;
          // RecoverRelaunch later reads it back and checks id, state, version and exitCode.
          File.WriteAllText(Path.Combine(root,id+".update-result.json"),Json.Serialize(result),new UTF8Encoding(false));
          try { File.Delete(installer); } catch (IOException) {}
          // Returns the installer's own exit code even when the state was set to failed.
          return exit;
        } finally { owner.ReleaseMutex(); }
      }
    } catch (Exception) { return 1603; }
  }

  /// <summary>
  /// Outcome of Relaunch: Started and ProcessId after a successful launch, Attempts counts the
  /// calls made, and Error holds the last exception.
  /// </summary>
  internal sealed class RelaunchResult
  {
    internal bool Started;
    internal uint ProcessId;
    internal int Attempts;
    internal Exception Error;
  }
  /// <summary>
  /// StartUser throws this when the new process exits within its wait and no other ready instance
  /// exists; Relaunch counts it as a transient failure.
  /// </summary>
  internal sealed class EarlyExit : Exception
  {
    internal EarlyExit(uint code) : base("Application exited before startup: " + code) {}
  }

  internal static bool CanReopenInstallation(int exit, bool filesUpdated)
  {
    // A reboot-pending 3010 exit never qualifies, only exit 0 with verified files.
    return exit==0 && filesUpdated;
  }

  /// <summary>
  /// Runs from a copy inside the installed tree's vendor-bin folder and retries the user-session
  /// launch for a job that Main recorded as installed. Returns 0 when an instance is already ready
  /// or the relaunch succeeds, and otherwise rewrites the result file with the failure details.
  /// </summary>
  static int RecoverRelaunch(string id)
  {
    if (!WindowsIdentity.GetCurrent().IsSystem) return 740;
    string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "EvviTro","Software");
    string installedRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"EvviTro");
    string installedApp=Path.Combine(installedRoot,"EvviTro.exe");
    string self=Process.GetCurrentProcess().MainModule.FileName;
    string vendor=Path.Combine(installedRoot,"resources","remote-connection",
      "_internal","vendor-bin");
    if (!string.Equals(Path.GetFullPath(self),Path.Combine(vendor,"AlreFen.exe"),
      StringComparison.OrdinalIgnoreCase)) return 5;
    Protected(Path.GetDirectoryName(root),false); Protected(root);
    string directory=vendor;
    // Walks up from vendor-bin and checks every directory up to the install root: vendor-bin,
    // _internal, remote-connection, resources, then the root, where the loop stops.
    while (true) {
      Protected(directory,true);
      if (string.Equals(directory,installedRoot,StringComparison.OrdinalIgnoreCase)) break;
      directory=Path.GetDirectoryName(directory);
    }
    Protected(self,true); Protected(installedApp,true);
    string plan=Path.Combine(root,id+".update.json");
    Protected(plan);
    if (new FileInfo(plan).Length>32768) return 87;
    var value=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(plan,Encoding.UTF8));
    string sid=Convert.ToString(value["sid"]);
    string version=Convert.ToString(value["version"]);
    int session=Convert.ToInt32(value["session"]);
    if (!Regex.IsMatch(sid,@"^S-1-(?:[0-9]+-){1,12}[0-9]+$") || session<=0 ||
        !Regex.IsMatch(version,@"^[0-9]+(?:\.[0-9]+){1,3}$")) return 87;
    if (!SameVersion(FileVersionInfo.GetVersionInfo(installedApp).ProductVersion,version))
      return 13;
    using (Mutex owner=new Mutex(false,MutexName)) {
      bool locked=false;
      try {
        // Waits up to five minutes, longer than Main's two, so a running install can finish first.
        try { locked=owner.WaitOne(300000); }
        catch (AbandonedMutexException) { locked=true; }
        if (!locked) return 1618;
        // The plan must have been written no more than 60 seconds in the future and no more than
        // 600 seconds ago; a plan written 11 minutes ago gives 660 and returns 87.
        double age=(DateTime.UtcNow-File.GetLastWriteTimeUtc(plan)).TotalSeconds;
        if (age<-60 || age>600) return 87;
        string resultPath=Path.Combine(root,id+".update-result.json");
        Protected(resultPath);
        if (new FileInfo(resultPath).Length>32768) return 87;
        var result=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(resultPath,Encoding.UTF8));
        // CanReopenInstallation with true reduces to exitCode being 0, so a result recorded with
        // 3010 is not recovered here.
        if (Convert.ToString(result["id"])!=id || Convert.ToString(result["state"])!="installed" ||
            Convert.ToString(result["version"])!=version ||
            !CanReopenInstallation(Convert.ToInt32(result["exitCode"]),true))
          return 13;
        Protected(installedRoot,true); Protected(installedApp,true);
        // An instance that already answers ready ends recovery with 0 and leaves the result file
        // unchanged.
        uint existing=ReadyApplication(session,sid,installedApp,0);
        if (existing!=0) return 0;
        RelaunchResult relaunch=Relaunch(delegate() {
          return StartUser(session,sid,installedApp,installedRoot,"--background-update");
        },Thread.Sleep);
        result["reopened"]=relaunch.Started;
        result["relaunchRecovered"]=true;
        result["relaunchAttempts"]=relaunch.Attempts;
        if (relaunch.Started) {
          result["relaunchProcessId"]=relaunch.ProcessId;
          // Clears failure fields that Main may have written after an earlier failed attempt.
          result.Remove("relaunchError"); result.Remove("relaunchErrorCode"); result.Remove("relaunchDetail");
        } else RelaunchFailure(result,relaunch.Error);
        File.WriteAllText(resultPath,Json.Serialize(result),new UTF8Encoding(false));
        return relaunch.Started ? 0 : 1603;
      } finally { if (locked) owner.ReleaseMutex(); }
    }
  }

  internal static bool SameVersion(string installed,string requested)
  {
    Version current, expected;
    if (!Version.TryParse(installed,out current) || !Version.TryParse(requested,out expected)) return false;
    return current.Major==expected.Major && current.Minor==expected.Minor &&
      Math.Max(0,current.Build)==Math.Max(0,expected.Build) &&
      Math.Max(0,current.Revision)==Math.Max(0,expected.Revision);
  }

  internal static bool ReadyReply(Dictionary<string,object> value,uint pid,string version)
  {
    return value!=null && value.Count==4 &&
      value.ContainsKey("protocol") && value["protocol"] is int && (int)value["protocol"]==1 &&
      value.ContainsKey("pid") && value["pid"] is int && (int)value["pid"]==pid &&
      value.ContainsKey("ready") && value["ready"] is bool && (bool)value["ready"] &&
      value.ContainsKey("build") && value["build"] is string && SameVersion((string)value["build"],version);
  }

  /// <summary>
  /// Connects to the pipe named after the pid within 80 ms and rejects it unless
  /// GetNamedPipeServerProcessId reports that pid, so a pipe created under that name by any other
  /// process fails. It then sends one request line and reads up to 1024 bytes until a newline,
  /// within 350 ms in total. Every timeout, closed pipe or listed exception returns false.
  /// </summary>
  internal static bool ReadApplicationReady(uint pid,string version,string pipeName=null,
    Action<string> trace=null)
  {
    try {
      using (NamedPipeClientStream pipe=new NamedPipeClientStream(".",
          pipeName ?? ("EvviTro.Ready."+pid),PipeDirection.InOut,PipeOptions.Asynchronous)) {
        pipe.Connect(80);
        uint owner;
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out owner)
            || owner!=pid) {
          if (trace!=null) trace("pipe-server-mismatch");
          return false;
        }
        byte[] request=Encoding.ASCII.GetBytes("EvviTro.Ready.v1\n");
        pipe.Write(request,0,request.Length); pipe.Flush();
        byte[] data=new byte[1024]; int length=0;
        Stopwatch timer=Stopwatch.StartNew();
        // Each read waits only for what is left of the 350 ms budget, and at least 1 ms; after 300
        // ms it waits 50 ms. A full buffer with no newline ends the loop and returns false.
        while (length<data.Length && timer.ElapsedMilliseconds<350) {
          IAsyncResult read=pipe.BeginRead(data,length,data.Length-length,null,null);
          using (WaitHandle wait=read.AsyncWaitHandle) {
            if (!wait.WaitOne(Math.Max(1,350-(int)timer.ElapsedMilliseconds))) return false;
            int count=pipe.EndRead(read);
            if (count==0) return false;
            length+=count;
          }
          // Byte 10 is the newline. The whole received text is trimmed and parsed, and invalid
          // JSON raises ArgumentException, which the catch below turns into false.
          if (Array.IndexOf(data,(byte)10,0,length)>=0) {
            string reply=Encoding.UTF8.GetString(data,0,length).Trim();
            var value=Json.Deserialize<Dictionary<string,object>>(reply);
            bool ready=ReadyReply(value,pid,version);
            if (trace!=null) trace(ready ? "ready" : "reply-not-ready");
            return ready;
          }
        }
      }
    } catch (IOException error) { if (trace!=null) trace(error.GetType().Name); }
    catch (TimeoutException) { if (trace!=null) trace("TimeoutException"); }
    catch (UnauthorizedAccessException) { if (trace!=null) trace("UnauthorizedAccessException"); }
    catch (ArgumentException) { if (trace!=null) trace("ArgumentException"); }
    catch (InvalidOperationException error) { if (trace!=null) trace(error.GetType().Name); }
    return false;
  }

  /// <summary>
  /// Exactly 32 lowercase hex characters; null counts as empty and fails. An id can therefore carry
  /// no separators or dots into the paths built from it.
  /// </summary>
  static bool ValidId(string value) { return Regex.IsMatch(value ?? "", "^[a-f0-9]{32}$"); }

  /// <summary>
  /// File.GetAttributes throws when the path is missing, so this also requires the path to exist.
  /// Directories and files are read with their matching ACL type.
  /// </summary>
  static void Protected(string path,bool application=false)
  {
    if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new UnauthorizedAccessException();
    FileSystemSecurity security=Directory.Exists(path)
      ? (FileSystemSecurity)Directory.GetAccessControl(path)
      : File.GetAccessControl(path);
    ValidateAcl(security,application);
  }

  /// <summary>
  /// The owner must be trusted, and a DACL must be present. Each allow entry that applies to the
  /// object itself (inherit-only entries are skipped), whether explicit or inherited, must not
  /// grant an untrusted SID any write, delete, permission-change or ownership right. For example,
  /// Users with ReadAndExecute passes, but Users with Modify includes WriteData and throws.
  /// </summary>
  internal static void ValidateAcl(FileSystemSecurity security,bool application)
  {
    // FileSystemRights has no named members for these generic bits, but raw entries can carry
    // them.
    const FileSystemRights GenericAll=(FileSystemRights)0x10000000;
    const FileSystemRights GenericWrite=(FileSystemRights)0x40000000;
    RawSecurityDescriptor descriptor=new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(),0);
    if (descriptor.DiscretionaryAcl==null) throw new UnauthorizedAccessException("Missing update file ACL");
    string owner=security.GetOwner(typeof(SecurityIdentifier)).Value;
    if (!Trusted(owner,application)) throw new UnauthorizedAccessException("Untrusted update file owner");
    var rules=security.GetAccessRules(true,true,typeof(SecurityIdentifier));
    foreach (FileSystemAccessRule rule in rules) {
      if ((rule.PropagationFlags&PropagationFlags.InheritOnly)!=0) continue;
      if (rule.AccessControlType==AccessControlType.Allow && !Trusted(rule.IdentityReference.Value,application) &&
          (rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData |
            FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
            FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles |
            FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership |
            GenericAll | GenericWrite))!=0)
        throw new UnauthorizedAccessException("Writable update file");
    }
  }

  static bool Trusted(string sid,bool application)
  {
    // Accepts the well-known local system and built-in administrators SIDs, and TrustedInstaller
    // only when application is true.
    return sid=="S-1-5-18" || sid=="S-1-5-32-544" || (application && sid==TrustedInstallerSid);
  }

  /// <summary>
  /// Up to three attempts, and the first success returns at once. EarlyExit and Win32Exception
  /// codes 2, 3, 5, 32, 33 and 170 are retried after 2000 ms and then 4000 ms. Any other exception,
  /// or a third failure, returns with Started false and Error set.
  /// </summary>
  internal static RelaunchResult Relaunch(Func<uint> launch,Action<int> sleep)
  {
    RelaunchResult result=new RelaunchResult();
    for (int attempt=1; attempt<=3; attempt++) {
      result.Attempts=attempt;
      try { result.ProcessId=launch(); result.Started=true; return result; }
      catch (Exception error) {
        result.Error=error;
        Win32Exception win32=error as Win32Exception;
        bool transient=error is EarlyExit ||
          (win32!=null && (win32.NativeErrorCode==2 || win32.NativeErrorCode==3 ||
            win32.NativeErrorCode==5 || win32.NativeErrorCode==32 ||
            win32.NativeErrorCode==33 || win32.NativeErrorCode==170));
        if (!transient || attempt==3) return result;
        sleep(attempt*2000);
      }
    }
    return result;
  }

  static void RelaunchFailure(Dictionary<string,object> result,Exception error)
  {
    // Records the exception type name, the native code for Win32 errors, and the message cut to
    // 300 characters, so a 450-character message keeps its first 300.
    result["relaunchError"]=error==null ? "Unknown" : error.GetType().Name;
    Win32Exception win32=error as Win32Exception;
    if (win32!=null) result["relaunchErrorCode"]=win32.NativeErrorCode;
    if (error!=null) result["relaunchDetail"]=error.Message.Length>300
      ? error.Message.Substring(0,300) : error.Message;
  }

  /// <summary>
  /// Enables the privileges the session calls need, takes the session's user token and requires its
  /// user SID to equal sid, then runs the optional token check. It starts app on the interactive
  /// desktop with the user's own environment block, and the caller gets a process id or an
  /// exception. Token, environment and process handles are released on every path.
  /// </summary>
  static uint StartUser(int session,string sid,string app,string folder,
    string arguments="",Action<IntPtr> validateToken=null)
  {
    IntPtr token=IntPtr.Zero, environment=IntPtr.Zero;
    try {
      EnableSessionPrivileges();
      if (!WTSQueryUserToken((uint)session,out token)) throw new Win32Exception(Marshal.GetLastWin32Error(),"WTSQueryUserToken");
      using (WindowsIdentity identity=new WindowsIdentity(token))
        if (identity.User.Value!=sid) throw new UnauthorizedAccessException();
      if (validateToken!=null) validateToken(token);
      if (!CreateEnvironmentBlock(out environment,token,false)) throw new Win32Exception();
      Startup startup=new Startup { cb=Marshal.SizeOf(typeof(Startup)),desktop="winsta0\\default" };
      ProcessInfo info;
      // CreateProcessW may modify the command-line buffer, hence the StringBuilder. The path is
      // quoted, so C:\A B\X.exe with --background-update becomes "C:\A B\X.exe"
      // --background-update.
      if (!CreateProcessAsUser(token,app,new StringBuilder("\""+app+"\""+(arguments.Length==0?"":" "+arguments)),IntPtr.Zero,IntPtr.Zero,false,0x08000400,environment,folder,ref startup,out info)) throw new Win32Exception();
      try {
        // If the wait times out (258) after 2.5 seconds, the process is still running and its id
        // is returned without a readiness probe.
        uint waited=WaitForSingleObject(info.process,2500);
        if (waited==258) return info.processId;
        if (waited!=0) throw new Win32Exception();
        // When the new process has already exited, another ready instance for the same session,
        // user and path still counts as success; otherwise its exit code goes into EarlyExit.
        uint existing=ReadyApplication(session,sid,app,info.processId);
        if (existing!=0) return existing;
        uint code;
        if (!GetExitCodeProcess(info.process,out code)) throw new Win32Exception();
        throw new EarlyExit(code);
      }
      finally { CloseHandle(info.thread); CloseHandle(info.process); }
    } finally {
      if (environment!=IntPtr.Zero) DestroyEnvironmentBlock(environment);
      if (token!=IntPtr.Zero) CloseHandle(token);
    }
  }

  /// <summary>
  /// Returns the id of the first process with the application's image name that is not exclude and
  /// is in the given session. It must also run app's exact path, have a token user equal to sid,
  /// and answer the ready pipe with app's current ProductVersion; otherwise it returns 0. Win32 and
  /// InvalidOperation errors for a candidate skip only that candidate.
  /// </summary>
  static uint ReadyApplication(int session,string sid,string app,uint exclude)
  {
    string version=FileVersionInfo.GetVersionInfo(app).ProductVersion;
    foreach (Process candidate in Process.GetProcessesByName("EvviTro")) using (candidate) {
      try {
        if (candidate.Id==(int)exclude || candidate.SessionId!=session ||
            !string.Equals(candidate.MainModule.FileName,app,StringComparison.OrdinalIgnoreCase))
          continue;
        IntPtr token;
        if (!OpenProcessToken(candidate.Handle,8,out token)) continue;
        bool same;
        try { using (WindowsIdentity identity=new WindowsIdentity(token)) same=identity.User.Value==sid; }
        finally { CloseHandle(token); }
        if (!same || candidate.HasExited) continue;
        if (ReadApplicationReady((uint)candidate.Id,version) && !candidate.HasExited)
          return (uint)candidate.Id;
      } catch (Win32Exception) {
      } catch (InvalidOperationException) {}
    }
    return 0;
  }

  /// <summary>
  /// AdjustTokenPrivileges can return true without granting a privilege and report that only
  /// through the last error. The error is therefore cleared first and checked afterwards for each
  /// of the three privileges.
  /// </summary>
  static void EnableSessionPrivileges()
  {
    IntPtr token;
    if (!OpenProcessToken(GetCurrentProcess(),40,out token)) throw new Win32Exception();
    try {
      foreach (string name in new string[] { "SeTcbPrivilege", "SeAssignPrimaryTokenPrivilege",
          "SeIncreaseQuotaPrivilege" }) {
        TokenPrivileges privileges=new TokenPrivileges();
        privileges.count=1; privileges.attributes=2;
        if (!LookupPrivilegeValue(null,name,out privileges.luid)) throw new Win32Exception();
        SetLastError(0);
        if (!AdjustTokenPrivileges(token,false,ref privileges,0,IntPtr.Zero,IntPtr.Zero))
          throw new Win32Exception();
        int error=Marshal.GetLastWin32Error();
        if (error!=0) throw new Win32Exception(error,"Enable "+name);
      }
    } finally { CloseHandle(token); }
  }

  internal static bool ProgressStage(string value)
  {
    // Every stage the display accepts from the progress file; DisplayProgress rejects any other
    // value.
    return value=="preparing" || value=="configuring" || value=="service" ||
      value=="finalizing" || value=="reopening" || value=="complete" ||
      value=="failed" || value=="unknown" || value=="reboot" ||
      value=="service-incomplete" || value=="incomplete" ||
      value=="reopen-incomplete";
  }
  internal static bool TerminalProgress(string value)
  {
    // The subset after which the stage no longer changes; preparing, configuring, service,
    // finalizing and reopening are the ongoing stages.
    return value=="complete" || value=="failed" || value=="unknown" || value=="reboot" ||
      value=="service-incomplete" || value=="incomplete" || value=="reopen-incomplete";
  }
  /// <summary>
  /// Examples: exit 1603 with updated files in phase service gives service-incomplete, and in any
  /// other phase incomplete. Exit 1603 without updated files gives failed. Exit 0 or 3010 without
  /// updated files gives unknown, 3010 with them gives reboot, and 0 with them gives reopening.
  /// </summary>
  internal static string InstallationOutcome(int exit,bool filesUpdated,string phase)
  {
    if (exit!=0 && exit!=3010)
      return filesUpdated ? (phase=="service" ? "service-incomplete" : "incomplete") : "failed";
    if (!filesUpdated) return "unknown";
    return exit==3010 ? "reboot" : "reopening";
  }

  /// <summary>
  /// Reads the stage marker the install writes next to the plan; a missing file throws
  /// FileNotFoundException, an IOException. Markers of 40 bytes or more, unknown text, or IO and
  /// permission errors all give preparing.
  /// </summary>
  static string InstallPhase(string root,string id)
  {
    try {
      string marker=Path.Combine(root,id+".install-stage");
      Protected(marker);
      if (new FileInfo(marker).Length<40) {
        string value=ReadProgressText(marker).Trim();
        if (value=="preparing" || value=="configuring" || value=="service" || value=="finalizing")
          return value;
      }
    } catch (IOException) {} catch (UnauthorizedAccessException) {}
    return "preparing";
  }

  static string SoftwareRoot()
  {
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"EvviTro","Software");
  }

  /// <summary>
  /// Returns false only when the first argument is not a progress mode, so Main goes on. For a
  /// progress mode it returns true, with code still 87 for malformed input. The display mode runs
  /// as the user; setup and monitor need system and a positive pid as a third argument.
  /// </summary>
  static bool ProgressCommand(string[] args,out int code)
  {
    code=87;
    if (args.Length==0 || (args[0]!="--setup-progress" && args[0]!="--monitor-progress" &&
        args[0]!="--display-progress")) return false;
    try {
      if (args.Length<2 || !ValidId(args[1])) return true;
      if (args[0]=="--display-progress") {
        if (args.Length!=2) return true;
        code=DisplayProgress(args[1]); return true;
      }
      if (!WindowsIdentity.GetCurrent().IsSystem) { code=740; return true; }
      int pid;
      if (args.Length!=3 || !int.TryParse(args[2],out pid) || pid<=0) return true;
      if (args[0]=="--setup-progress") code=BootstrapProgress(args[1],pid);
      else if (args[0]=="--monitor-progress") code=MonitorProgress(args[1],pid);
    } catch (Exception) { code=1603; }
    return true;
  }

  /// <summary>
  /// Checks the staging folders and the plan file, then requires the plan to be written no more
  /// than 60 seconds ahead or 1800 seconds (30 minutes) ago. The version must have two to four
  /// numeric parts and the session must be positive. The SecurityIdentifier constructor is used
  /// only to throw on a malformed SID.
  /// </summary>
  static Dictionary<string,object> ProgressPlan(string root,string id)
  {
    Protected(Path.GetDirectoryName(root),false); Protected(root);
    string path=Path.Combine(root,id+".update.json");
    Protected(path);
    if (new FileInfo(path).Length>32768) throw new InvalidDataException();
    double age=(DateTime.UtcNow-File.GetLastWriteTimeUtc(path)).TotalSeconds;
    if (age<-60 || age>1800) throw new InvalidDataException();
    var plan=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));
    if (!Regex.IsMatch(Convert.ToString(plan["version"]),"^[0-9]+(?:\\.[0-9]+){1,3}$") ||
        Convert.ToInt32(plan["session"])<=0)
      throw new InvalidDataException();
    new SecurityIdentifier(Convert.ToString(plan["sid"]));
    return plan;
  }

  /// <summary>
  /// The pid must belong to the job's installer image in the staging folder, running with a system
  /// token. The caller owns the returned Process, and it is disposed here if any check throws.
  /// </summary>
  static Process SetupProcess(string root,string id,int pid)
  {
    Process setup=Process.GetProcessById(pid);
    try {
      if (!string.Equals(setup.MainModule.FileName,
          Path.Combine(root,id+".exe"),StringComparison.OrdinalIgnoreCase))
        throw new UnauthorizedAccessException();
      IntPtr token;
      if (!OpenProcessToken(setup.Handle,8,out token)) throw new UnauthorizedAccessException();
      try {
        using (WindowsIdentity identity=new WindowsIdentity(token)) {
          if (!identity.IsSystem) throw new UnauthorizedAccessException();
        }
      } finally { CloseHandle(token); }
      return setup;
    } catch { setup.Dispose(); throw; }
  }

  /// <summary>
  /// Replaces the file's DACL with a protected one that inherits nothing: system and administrators
  /// get full control, and sid gets read, or read and execute when execute is set. The owner is set
  /// to system.
  /// </summary>
  static void ReadAccess(string path,string sid,bool execute=false)
  {
    var security=new FileSecurity();
    security.SetOwner(new SecurityIdentifier("S-1-5-18"));
    security.SetAccessRuleProtection(true,false);
    foreach (string owner in new string[] { "S-1-5-18", "S-1-5-32-544" })
      security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(owner),
        FileSystemRights.FullControl,AccessControlType.Allow));
    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
      execute ? (FileSystemRights.Read | FileSystemRights.ReadAndExecute)
        : FileSystemRights.Read,
      AccessControlType.Allow));
    File.SetAccessControl(path,security);
  }

  /// <summary>
  /// Runs as SetupProgress-&lt;id&gt;.exe. The installer pid must be its parent or grandparent, and
  /// that process must pass SetupProcess. It copies itself to Progress-&lt;id&gt;.exe, gives the
  /// user read and execute, and starts that copy in monitor mode. An existing copy returns 0 at
  /// once, so each job gets one monitor.
  /// </summary>
  static int BootstrapProgress(string id,int pid)
  {
    string root=SoftwareRoot();
    var plan=ProgressPlan(root,id);
    string self=Process.GetCurrentProcess().MainModule.FileName;
    if (!string.Equals(self,Path.Combine(root,"SetupProgress-"+id+".exe"),StringComparison.OrdinalIgnoreCase))
      return 5;
    Protected(Path.GetDirectoryName(self),false); Protected(self);
    int parent=ParentProcessId();
    if (parent!=pid && ParentProcessId(parent)!=pid) throw new UnauthorizedAccessException();
    using (Process parentProcess=SetupProcess(root,id,pid)) {
      string monitor=Path.Combine(root,"Progress-"+id+".exe");
      if (File.Exists(monitor)) return 0;
      using (FileStream source=File.OpenRead(self),target=new FileStream(monitor,FileMode.CreateNew,FileAccess.Write,FileShare.None))
        source.CopyTo(target);
      ReadAccess(monitor,Convert.ToString(plan["sid"]),true);
      Protected(monitor);
      ProcessStartInfo start=new ProcessStartInfo {
        FileName=monitor,Arguments="--monitor-progress "+id+" "+pid,
        UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root
      };
      Process.Start(start).Dispose();
    }
    return 0;
  }

  /// <summary>
  /// Writes to a .next file, sets its ACL, then replaces or moves it over the progress file, so
  /// readers only see a complete file with the final ACL. A leftover .next file must pass Protected
  /// before it is overwritten.
  /// </summary>
  static void WriteProgress(string root,string id,Dictionary<string,object> plan,string stage,
    int? exit=null,uint applicationPid=0)
  {
    string path=Path.Combine(root,id+".progress.json");
    var value=new Dictionary<string,object>{{"id",id},{"sid",plan["sid"]},{"version",plan["version"]},{"stage",stage},{"updatedAt",DateTime.UtcNow.ToString("o")}};
    if (exit.HasValue) value["exitCode"]=exit.Value;
    if (applicationPid!=0) value["applicationPid"]=applicationPid;
    string temporary=path+".next";
    if (File.Exists(temporary)) Protected(temporary);
    File.WriteAllText(temporary,Json.Serialize(value),new UTF8Encoding(false));
    ReadAccess(temporary,Convert.ToString(plan["sid"]));
    if (File.Exists(path)) { Protected(path); File.Replace(temporary,path,null); }
    else File.Move(temporary,path);
  }

  /// <summary>
  /// Sharing ReadWrite and Delete keeps this reader from blocking the monitor's replace or move of
  /// the same file.
  /// </summary>
  static string ReadProgressText(string path)
  {
    using (FileStream source=new FileStream(path,FileMode.Open,FileAccess.Read,
        FileShare.ReadWrite|FileShare.Delete))
    using (StreamReader reader=new StreamReader(source,Encoding.UTF8))
      return reader.ReadToEnd();
  }

  /// <summary>
  /// Only reopening or reopen-incomplete with exit code 0 is upgraded. A nonzero pid from ready
  /// yields a copy marked complete with that pid, and the input dictionary is left unchanged. A
  /// ready exception or 0 returns the input as is.
  /// </summary>
  internal static Dictionary<string,object> ResolveDisplayedProgress(
      Dictionary<string,object> value,Func<uint> ready)
  {
    string stage=Convert.ToString(value["stage"]);
    if ((stage!="reopening" && stage!="reopen-incomplete") || !value.ContainsKey("exitCode") ||
        Convert.ToInt32(value["exitCode"])!=0)
      return value;
    uint pid;
    try { pid=ready(); } catch (Exception) { return value; }
    if (pid==0) return value;
    Dictionary<string,object> correct=new Dictionary<string,object>(value);
    correct["stage"]="complete"; correct["applicationPid"]=pid;
    correct["updatedAt"]=DateTime.UtcNow.ToString("o");
    return correct;
  }

  /// <summary>
  /// Probes about every 500 ms until elapsed reaches 120 seconds and returns true right after
  /// reporting complete. With no ready instance it reports reopening for the first 40 seconds, then
  /// reopen-incomplete, so a probe at 45 seconds reports reopen-incomplete. Only the four caught
  /// exception types count as not ready.
  /// </summary>
  internal static bool ObserveReopening(Func<uint> ready,Action<string,uint> report,
      Func<double> elapsed,Action<int> sleep)
  {
    while (elapsed()<120) {
      uint pid=0;
      try { pid=ready(); }
      catch (IOException) {} catch (UnauthorizedAccessException) {}
      catch (Win32Exception) {} catch (InvalidOperationException) {}
      if (pid!=0) { report("complete",pid); return true; }
      report(elapsed()<40 ? "reopening" : "reopen-incomplete",0);
      sleep(500);
    }
    return false;
  }

  /// <summary>
  /// Rejects elevated tokens, a non-positive or mismatched session, a differing SID, and the three
  /// service SIDs. The integrity SID must then be S-1-16- followed by a level from 0x2000 up to but
  /// not including 0x3000: S-1-16-8192 (0x2000) passes, while S-1-16-12288 (0x3000) fails.
  /// </summary>
  internal static bool NormalRollbackIdentity(bool elevated,string integrity,
      int actualSession,int session,string actualSid,string sid)
  {
    if (elevated || session<=0 || actualSession!=session ||
        actualSid!=sid || string.IsNullOrEmpty(sid) || sid=="S-1-5-18" ||
        sid=="S-1-5-19" || sid=="S-1-5-20") return false;
    int level;
    return integrity!=null && integrity.StartsWith("S-1-16-",StringComparison.Ordinal) &&
      int.TryParse(integrity.Substring(7),NumberStyles.None,CultureInfo.InvariantCulture,out level) &&
      level>=0x2000 && level<0x3000;
  }

  /// <summary>
  /// One 256-byte buffer is reused for three queries. The first two read a four-byte value, and the
  /// third result begins with a pointer to the integrity SID inside the same buffer, which is read
  /// before the buffer is freed.
  /// </summary>
  internal static void RequireNormalRollbackToken(IntPtr token,int expectedSession,
      string expectedSid)
  {
    IntPtr workspace=Marshal.AllocHGlobal(256);
    try {
      int needed;
      if (!GetTokenInformation(token,20,workspace,4,out needed)) throw new Win32Exception();
      bool elevated=Marshal.ReadInt32(workspace)!=0;
      if (!GetTokenInformation(token,12,workspace,4,out needed)) throw new Win32Exception();
      int actualSession=Marshal.ReadInt32(workspace);
      if (!GetTokenInformation(token,25,workspace,256,out needed)) throw new Win32Exception();
      string integrity=new SecurityIdentifier(Marshal.ReadIntPtr(workspace)).Value;
      using (WindowsIdentity identity=new WindowsIdentity(token)) {
        if (!NormalRollbackIdentity(elevated,integrity,actualSession,expectedSession,
            identity.User.Value,expectedSid)) throw new UnauthorizedAccessException();
      }
    } finally { Marshal.FreeHGlobal(workspace); }
  }

  /// <summary>
  /// Rejects an invalid handle, the 0x400 attribute bit, a 0x10 bit that disagrees with directory,
  /// and files with other than one link. The id joins volume, high index and low index as eight hex
  /// digits each, so volume 0x1a2b with index 0:0x10 gives 00001a2b0000000000000010.
  /// </summary>
  internal static string RollbackFileId(SafeFileHandle handle,bool directory)
  {
    RollbackFileInfo info;
    if (handle.IsInvalid || !GetFileInformationByHandle(handle,out info) ||
        (info.attributes&0x400)!=0 ||
        ((info.attributes&0x10)==0)!=directory ||
        (!directory && info.links!=1)) throw new InvalidDataException("rollback-file-identity");
    return info.volume.ToString("x8")+info.indexHigh.ToString("x8")+info.indexLow.ToString("x8");
  }

  static bool LowerHex(string value,int size)
  {
    if (value==null || value.Length!=size) return false;
    foreach (char c in value) if (!(c>='a'&&c<='f') && !(c>='0'&&c<='9')) return false;
    return true;
  }
  /// <summary>
  /// Needs exactly these eleven keys, a matching job, pid and birth, hex ids of the stated lengths,
  /// and an old version with at least three parts. The completion tick must not be after now and
  /// must be within 120000 ms of it: with now 5000000, 4900000 passes and 4870000 fails.
  /// </summary>
  internal static bool RollbackReceipt(Dictionary<string,object> receipt,
      string job,int pid,string birth,ulong now)
  {
    if (receipt==null || receipt.Count!=11) return false;
    foreach (string key in new string[] { "schema", "jobId", "setupPid",
        "setupBirth", "txId", "oldExeSha256", "oldExeId", "oldRootId",
        "oldVersion", "completedRollback", "completedTick" })
      if (!receipt.ContainsKey(key)) return false;
    Version oldVersion; ulong completedTick;
    return receipt["schema"] is int && (int)receipt["schema"]==1 &&
      LowerHex(job,32) && receipt["jobId"] as string==job &&
      receipt["setupPid"] is int && (int)receipt["setupPid"]==pid && pid>0 &&
      receipt["setupBirth"] as string==birth &&
      LowerHex(receipt["txId"] as string,32) &&
      LowerHex(receipt["oldExeSha256"] as string,64) &&
      LowerHex(receipt["oldExeId"] as string,24) &&
      LowerHex(receipt["oldRootId"] as string,24) &&
      Version.TryParse(receipt["oldVersion"] as string,out oldVersion) &&
      oldVersion.Build>=0 && receipt["completedRollback"] is bool &&
      (bool)receipt["completedRollback"] &&
      ulong.TryParse(receipt["completedTick"] as string,NumberStyles.None,
        CultureInfo.InvariantCulture,out completedTick) &&
      completedTick<=now && now-completedTick<=120000;
  }

  /// <summary>
  /// Claims the receipt by renaming it to the used path. File.Move throws when the target exists,
  /// so of two claimants only one succeeds. A lost race returns false, and any other IO error is
  /// rethrown.
  /// </summary>
  internal static bool ClaimRollbackReceipt(string path,string used,
      Func<bool> guardPresent)
  {
    if (guardPresent() || !File.Exists(path) || File.Exists(used)) return false;
    try { File.Move(path,used); return true; }
    catch (FileNotFoundException) { return false; }
    catch (IOException) { if (File.Exists(used)) return false; throw; }
  }

  internal static bool RestoredIdentity(Dictionary<string,object> receipt,
      string rootId,string exeId,string version,string hash)
  {
    // All four values must equal the receipt's old root id, exe id, version and hash.
    return rootId==receipt["oldRootId"] as string && exeId==receipt["oldExeId"] as string &&
      version==receipt["oldVersion"] as string && hash==receipt["oldExeSha256"] as string;
  }

  /// <summary>
  /// Also true when the guard path is a directory; exceptions other than the two not-found kinds
  /// propagate.
  /// </summary>
  static bool RollbackGuardPresent(string guard)
  {
    try { File.GetAttributes(guard); return true; }
    catch (FileNotFoundException) { return false; }
    catch (DirectoryNotFoundException) { return false; }
  }

  /// <summary>
  /// Polls every 250 ms. The published check comes first, so a receipt seen on the last poll still
  /// returns true; otherwise a used marker or 120000 ms ends the wait with false.
  /// </summary>
  internal static bool AwaitRollbackReceipt(Func<bool> published,Func<bool> alreadyUsed,
      Func<long> elapsed,Action<int> sleep)
  {
    while (!published()) {
      if (alreadyUsed() || elapsed()>=120000) return false;
      sleep(250);
    }
    return true;
  }

  /// <summary>
  /// Both handles stay open through hashing and launch. The executable is opened with read-only
  /// sharing, so no writer can open it meanwhile, and it is hashed through the same handle whose
  /// identity was taken. launch runs only when the identity matches the receipt and stillAllowed
  /// holds, otherwise 0 is returned.
  /// </summary>
  internal static uint WithRestoredExecutable(string appRoot,string app,
      Dictionary<string,object> receipt,Func<bool> stillAllowed,Func<uint> launch)
  {
    const uint directoryAccess=0x80; // FILE_READ_ATTRIBUTES
    const uint fileAccess=0x80000000; // GENERIC_READ
    const uint shareRead=0x1;
    const uint shareReadWrite=0x3;
    using (SafeFileHandle rootHandle=OpenRollbackPath(appRoot,directoryAccess,shareReadWrite,
        IntPtr.Zero,3,0x02200000,IntPtr.Zero))
    using (SafeFileHandle exeHandle=OpenRollbackPath(app,fileAccess,shareRead,
        IntPtr.Zero,3,0x00200000,IntPtr.Zero)) {
      string rootId=RollbackFileId(rootHandle,true);
      string exeId=RollbackFileId(exeHandle,false);
      using (FileStream stream=new FileStream(exeHandle,FileAccess.Read)) {
        string hash;
        using (SHA256 sha=SHA256.Create())
          hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
        if (!RestoredIdentity(receipt,rootId,exeId,FileVersionInfo.GetVersionInfo(app).ProductVersion,hash) ||
            !stillAllowed()) return 0;
        return launch();
      }
    }
  }

  /// <summary>
  /// After a failed install, waits for a rollback receipt to appear while the recovery guard is
  /// absent. It then claims, validates and ties the receipt to the restored executable, starts that
  /// executable in the user's session under a non-elevated token check, and records the outcome in
  /// a new rollback-reopen file.
  /// </summary>
  static void TryReopenRollback(string root,string id,int pid,string birth,
      Dictionary<string,object> plan)
  {
    string receiptPath=Path.Combine(root,id+".rollback.json");
    string used=Path.Combine(root,id+".rollback.used.json");
    string programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    string guard=Path.Combine(programFiles,"EvviTro Setup Recovery","active.json");
    Stopwatch wait=Stopwatch.StartNew();
    if (!AwaitRollbackReceipt(delegate() { return File.Exists(receiptPath) && !RollbackGuardPresent(guard); },
        delegate() { return File.Exists(used); },delegate() { return wait.ElapsedMilliseconds; },
        delegate(int milliseconds) { Thread.Sleep(milliseconds); }))
      return;
    Protected(Path.GetDirectoryName(root),false); Protected(root); Protected(receiptPath);
    if (!ClaimRollbackReceipt(receiptPath,used,delegate() { return RollbackGuardPresent(guard); })) return;
    Protected(used);
    Dictionary<string,object> receipt;
    using (FileStream source=new FileStream(used,FileMode.Open,FileAccess.Read,FileShare.Read))
    using (StreamReader reader=new StreamReader(source,Encoding.UTF8,true)) {
      // The claimed receipt must be 2 to 4096 bytes, and below it must be a regular file with one
      // link.
      if (source.Length<2 || source.Length>4096) return;
      RollbackFileId(source.SafeFileHandle,false);
      receipt=Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
    }
    if (!RollbackReceipt(receipt,id,pid,birth,GetTickCount64())) return;
    string appRoot=Path.Combine(programFiles,"EvviTro");
    string app=Path.Combine(appRoot,"EvviTro.exe");
    Protected(appRoot,true); Protected(app,true);
    string sid=(string)plan["sid"];
    int session=Convert.ToInt32(plan["session"]);
    // Re-evaluated inside WithRestoredExecutable and before each launch attempt, so a receipt that
    // ages past 120 seconds, or a guard that reappears, stops the launch.
    Func<bool> stillAllowed=delegate() {
      return RollbackReceipt(receipt,id,pid,birth,GetTickCount64()) &&
        !RollbackGuardPresent(guard);
    };
    uint relaunch=WithRestoredExecutable(appRoot,app,receipt,stillAllowed,
      delegate() {
        uint existing=ReadyApplication(session,sid,app,0);
        if (existing!=0) return existing;
        RelaunchResult result=Relaunch(delegate() {
          if (!stillAllowed()) throw new InvalidDataException("rollback-expired");
          return StartUser(session,sid,app,appRoot,"--background-update",
            delegate(IntPtr token) {
              RequireNormalRollbackToken(token,session,sid);
            });
        },Thread.Sleep);
        return result.Started ? result.ProcessId : 0;
      });
    // CreateNew makes the write fail if a reopen record for this job already exists. ready is
    // false and processId is 0 when nothing was launched.
    using (FileStream stream=new FileStream(Path.Combine(root,id+".rollback-reopen.json"),
        FileMode.CreateNew,FileAccess.Write,FileShare.Read))
    using (StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false)))
      writer.Write(Json.Serialize(new { jobId=id, txId=(string)receipt["txId"],
        ready=relaunch!=0,processId=relaunch }));
  }

  /// <summary>
  /// Runs as Progress-&lt;id&gt;.exe under system and watches the installer pid, rewriting the
  /// progress file with the marker phase every 750 ms. After 30 minutes it writes unknown and
  /// returns 1460. On exit it writes the outcome; a failed install may trigger the rollback reopen,
  /// and a reopening outcome is observed for up to 120 seconds.
  /// </summary>
  static int MonitorProgress(string id,int pid)
  {
    string root=SoftwareRoot();
    string self=Process.GetCurrentProcess().MainModule.FileName;
    if (!string.Equals(self,Path.Combine(root,"Progress-"+id+".exe"),StringComparison.OrdinalIgnoreCase))
      return 5;
    var plan=ProgressPlan(root,id);
    Protected(self);
    using (Process setup=SetupProcess(root,id,pid)) {
      // The start time as a decimal FILETIME string, which the rollback receipt's setupBirth must
      // equal.
      string birth=setup.StartTime.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture);
      WriteProgress(root,id,plan,"preparing",null,0);
      DateTime started=DateTime.UtcNow;
      while (!setup.WaitForExit(750)) {
        WriteProgress(root,id,plan,InstallPhase(root,id),null,0);
        if ((DateTime.UtcNow-started).TotalMinutes>30) { WriteProgress(root,id,plan,"unknown",null,0); return 1460; }
      }
      int exit=setup.ExitCode;
      string app=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"EvviTro","EvviTro.exe");
      bool filesUpdated=false;
      try {
        Protected(app,true);
        filesUpdated=SameVersion(FileVersionInfo.GetVersionInfo(app).ProductVersion,Convert.ToString(plan["version"]));
      } catch {}
      string outcome=InstallationOutcome(exit,filesUpdated,InstallPhase(root,id));
      WriteProgress(root,id,plan,outcome,exit,0);
      // Only exit codes other than 0 and 3010 try the rollback reopen; every non-reopening outcome
      // returns the installer's exit code.
      if (outcome!="reopening") {
        if (exit!=0 && exit!=3010)
          TryReopenRollback(root,id,pid,birth,plan);
        return exit;
      }
      Stopwatch reopening=Stopwatch.StartNew();
      ObserveReopening(delegate() {
        // Probes only while the installed file still exists and carries the planned version;
        // otherwise the probe result is 0.
        return filesUpdated && File.Exists(app) &&
          SameVersion(FileVersionInfo.GetVersionInfo(app).ProductVersion,Convert.ToString(plan["version"]))
          ? ReadyApplication(Convert.ToInt32(plan["session"]),Convert.ToString(plan["sid"]),app,0)
          : 0;
      },delegate(string stage,uint processId) {
        WriteProgress(root,id,plan,stage,exit,processId);
      },delegate() { return reopening.Elapsed.TotalSeconds; },
        delegate(int milliseconds) { Thread.Sleep(milliseconds); });
      return 0;
    }
  }

  /// <summary>
  /// Refuses to run as system. Each read requires the progress file to name this user's SID and
  /// this job and to hold a known stage. The same read delegate is passed to the form for later
  /// refreshes.
  /// </summary>
  static int DisplayProgress(string id)
  {
    if (WindowsIdentity.GetCurrent().IsSystem) return 5;
    string root=SoftwareRoot();
    string self=Process.GetCurrentProcess().MainModule.FileName;
    if (!string.Equals(self,Path.Combine(root,"Progress-"+id+".exe"),StringComparison.OrdinalIgnoreCase))
      return 5;
    Protected(Path.GetDirectoryName(root),false); Protected(root); Protected(self);
    string sid=WindowsIdentity.GetCurrent().User.Value;
    string path=Path.Combine(root,id+".progress.json");
    uint readyPid=0;
    Stopwatch probeWindow=Stopwatch.StartNew();
    Func<Dictionary<string,object>> read=delegate() {
      Protected(path);
      if (new FileInfo(path).Length>8192) throw new InvalidDataException();
      var value=Json.Deserialize<Dictionary<string,object>>(ReadProgressText(path));
      if (Convert.ToString(value["sid"])!=sid || Convert.ToString(value["id"])!=id ||
          !ProgressStage(Convert.ToString(value["stage"]))) throw new UnauthorizedAccessException();
      return ResolveDisplayedProgress(value,delegate() {
        // A found pid is cached, and the probe runs at most once per 1500 ms; a call at 200 ms
        // returns 0 without probing.
        if (readyPid!=0) return readyPid;
        if (probeWindow.ElapsedMilliseconds<1500) return 0u;
        probeWindow.Restart();
        string app=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"EvviTro","EvviTro.exe");
        Protected(Path.GetDirectoryName(app),true); Protected(app,true);
        if (!SameVersion(FileVersionInfo.GetVersionInfo(app).ProductVersion,
            Convert.ToString(value["version"]))) return 0u;
        // Probes in the display process's own session, with its own SID.
        readyPid=ReadyApplication(Process.GetCurrentProcess().SessionId,sid,app,0);
        return readyPid;
      });
    };
    var progress=read();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new UpdateProgressForm(Convert.ToString(progress["version"]),read));
    return 0;
  }

  /// <summary>
  /// Walks a process snapshot to find target's parent id, with 0 meaning this process. It throws
  /// Win32Exception when the snapshot fails and InvalidOperationException when target is not
  /// listed.
  /// </summary>
  internal static int ParentProcessId(int target=0)
  {
    if (target==0) target=Process.GetCurrentProcess().Id;
    IntPtr snapshot=CreateToolhelp32Snapshot(2,0);
    if (snapshot==new IntPtr(-1)) throw new Win32Exception();
    try {
      ProgressProcessEntry entry=new ProgressProcessEntry();
      entry.size=(uint)Marshal.SizeOf(typeof(ProgressProcessEntry));
      bool more=Process32FirstW(snapshot,ref entry);
      while (more) {
        if (entry.pid==target) return (int)entry.parent;
        more=Process32NextW(snapshot,ref entry);
      }
    } finally { CloseHandle(snapshot); }
    throw new InvalidOperationException();
  }

  /// <summary>
  /// These layouts mirror the Win32 structures passed by P/Invoke, so field order and types must
  /// not change.
  /// </summary>
  struct Luid { public uint low; public int high; }
  struct ProcessInfo { public IntPtr process, thread; public uint processId, threadId; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct Startup {
    public int cb; public string reserved, desktop, title;
    public int x,y,xSize,ySize,xChars,yChars,fill,flags;
    public short show, reservedBytes; public IntPtr reservedPointer,input,output,error;
  }
  struct TokenPrivileges { public uint count; public Luid luid; public uint attributes; }
  /// <summary>
  /// Matches the BY_HANDLE_FILE_INFORMATION field order; RollbackFileId reads attributes, volume,
  /// links and the two index halves.
  /// </summary>
  struct RollbackFileInfo {
    public uint attributes;
    public System.Runtime.InteropServices.ComTypes.FILETIME created;
    public System.Runtime.InteropServices.ComTypes.FILETIME accessed;
    public System.Runtime.InteropServices.ComTypes.FILETIME written;
    public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
  }
  /// <summary>
  /// Matches PROCESSENTRY32W. size must be set before Process32FirstW, and the image name is a
  /// fixed 260-character field.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct ProgressProcessEntry {
    public uint size, usage, pid;
    public UIntPtr heap;
    public uint module, threads, parent;
    public int priority;
    public uint flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string exe;
  }
}
