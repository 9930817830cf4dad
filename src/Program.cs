/*
 * Runs a line-based JSON request loop on standard input that claims, checks and releases ownership
 * of a root directory for a given process id. Each line is parsed and dispatched by its "op" while
 * holding Gate, and each request gets exactly one JSON reply with ok, optional data or an error
 * code. "hold" pins the root, takes the ".core-execution-lock" child directory with an "owner"
 * file naming the pid, and keeps the handles in static fields that "publish", "remove" and
 * "release" require. A background thread watches the held process and cleans up and exits once it
 * ends, and Main's finally cleans up when input closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using System.IO;

internal static class Program {
    private sealed class Failure : Exception { internal string Code; internal Failure(string code) { Code=code; } }
    /// <summary>
    /// Deserialization is capped at 16384 characters and 16 nesting levels.
    /// </summary>
    private static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16384,RecursionLimit=16};
    private static readonly SecurityIdentifier Sid=WindowsIdentity.GetCurrent().User;
    private static readonly object Gate=new object();
    /// <summary>
    /// Held is non-null only while a hold is active, and Root and Pid record which root and process
    /// it was taken for.
    /// </summary>
    private static NativeOwner.Root Held;
    private static SafeFileHandle Mutex,Legacy,ProcessHandle,OwnerPin;
    private static string Root;
    private static int Pid;
    [DllImport("kernel32.dll",SetLastError=true)] private static extern SafeFileHandle OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern uint WaitForSingleObject(SafeFileHandle handle,uint milliseconds);
    /// <summary>
    /// Accepts only a boxed int of at least 1, so 0, negatives, strings and fractional numbers all
    /// fail with PROTOCOL.
    /// </summary>
    private static int Number(object value) { if(!(value is int)||(int)value<1) throw new Failure("PROTOCOL"); return (int)value; }
    /// <summary>
    /// The handle is opened with SYNCHRONIZE access (1048576) only, which is enough to wait on.
    /// ERROR_INVALID_PARAMETER (87) means no such pid and maps to ESRCH, while other failures such
    /// as access denied map to UNSAFE.
    /// </summary>
    private static SafeFileHandle Alive(int pid) {
        SafeFileHandle handle=OpenProcess(1048576,false,pid);
        if(handle.IsInvalid) { int error=Marshal.GetLastWin32Error(); handle.Dispose(); throw new Failure(error==87?"ESRCH":"UNSAFE"); }
        // A zero-timeout wait returns WAIT_TIMEOUT (258) only while the process is still running,
        // so any other result is treated as exited.
        if(WaitForSingleObject(handle,0)!=258) { handle.Dispose(); throw new Failure("ESRCH"); }
        return handle;
    }
    private static int Owner(SafeFileHandle directory) { return ParsePid(NativeOwner.Read(directory,"owner",Sid)); }
    /// <summary>
    /// The round-trip comparison rejects non-canonical text: "042" parses to 42, but "42" differs
    /// from "042", so it fails with UNSAFE.
    /// </summary>
    private static int ParsePid(string text) { int value; if(!int.TryParse(text,out value)||value<1||text!=value.ToString()) throw new Failure("UNSAFE"); return value; }
    private static Dictionary<string,object> Endpoint(object candidate) {
        Dictionary<string,object> values=candidate as Dictionary<string,object>;
        if(values==null||!values.ContainsKey("version")||!object.Equals(values["version"],1)||!values.ContainsKey("pid")||!values.ContainsKey("port")||!values.ContainsKey("token")||!values.ContainsKey("coreId")) throw new Failure("PROTOCOL");
        Number(values["pid"]); if(Number(values["port"])>65535||!(values["token"] is string)||string.IsNullOrEmpty((string)values["token"])||!(values["coreId"] is string)||string.IsNullOrEmpty((string)values["coreId"])) throw new Failure("PROTOCOL");
        // Limits the re-serialized record, extra keys included, to 4096 UTF-8 bytes.
        if(Encoding.UTF8.GetByteCount(Json.Serialize(values))>4096) throw new Failure("PROTOCOL");
        return values;
    }
    /// <summary>
    /// Only ERROR_FILE_NOT_FOUND (2) is swallowed, so removing a file that is already gone still
    /// succeeds.
    /// </summary>
    private static void RemoveIfPresent(SafeFileHandle directory,string name) { try { NativeOwner.Remove(directory,name,Sid); } catch(Win32Exception error) { if(error.NativeErrorCode!=2) throw; } }
    /// <summary>
    /// Only the first error is kept. It is rethrown after every handle is closed and every field is
    /// reset, so a failed step never leaves stale hold state behind. Callers hold Gate.
    /// </summary>
    private static void Cleanup() {
        if(Held==null) return;
        Exception deferred=null;
        try { RemoveIfPresent(Held.Handle,".core-owner.json"); } catch(Exception error) { deferred=error; }
        try {
            if(OwnerPin!=null) { OwnerPin.Dispose(); OwnerPin=null; }
            if(Legacy!=null) {
                // The lock directory is moved to a unique released name before its owner file and
                // the directory itself are removed, so the fixed lock name is freed even if
                // deletion later fails.
                try { NativeOwner.RenameWithinDirectory(Legacy,".core-released-"+Guid.NewGuid().ToString("N"),false); } catch(Exception error) { if(deferred==null) deferred=error; }
                try { RemoveIfPresent(Legacy,"owner"); } catch(Exception error) { if(deferred==null) deferred=error; }
                try { NativeOwner.Delete(Legacy); } catch(Exception error) { if(deferred==null) deferred=error; }
            }
        } finally {
            if(OwnerPin!=null) OwnerPin.Dispose(); OwnerPin=null;
            if(Legacy!=null) Legacy.Dispose(); Legacy=null;
            if(Mutex!=null) Mutex.Dispose(); Mutex=null;
            if(ProcessHandle!=null) ProcessHandle.Dispose(); ProcessHandle=null;
            // Held is cleared before the root is disposed, so the watcher thread sees null and
            // stops polling.
            NativeOwner.Root root=Held; Held=null; Root=null; Pid=0; root.Dispose();
        }
        if(deferred!=null) throw deferred;
    }
    private static void Hold(string root,int pid) {
        // Only one hold can exist at a time, and a second one is rejected until release.
        if(Held!=null) throw new Failure("PROTOCOL");
        // Checking the pid first means a dead process fails before anything is created on disk.
        SafeFileHandle process=Alive(pid);
        NativeOwner.Root rootHandle=null; SafeFileHandle mutex=null,legacy=null; bool owned=false;
        try {
            rootHandle=NativeOwner.PinRoot(root,Sid,true);
            mutex=NativeOwner.PrivateFile(rootHandle.Handle,".core-owner-native-lock",Sid,true,true);
            try {
                // A new lock is built under a random name with its owner file and then renamed to
                // the fixed name. If the rename fails, the temporary directory is removed and the
                // error propagates, and ERROR_ALREADY_EXISTS (183) leads to the takeover path
                // below.
                legacy=NativeOwner.OpenChild(rootHandle.Handle,".core-lock-"+Guid.NewGuid().ToString("N"),true,NativeOwner.PrivateSecurity(Sid,true),false,true);
                NativeOwner.CreateText(legacy,"owner",Sid,pid.ToString());
                try { NativeOwner.RenameWithinDirectory(legacy,".core-execution-lock",false); owned=true; }
                catch { RemoveIfPresent(legacy,"owner"); NativeOwner.Delete(legacy); legacy.Dispose(); legacy=null; throw; }
            } catch(Win32Exception error) {
                // Takeover path: an existing lock may be replaced only if its owner and any
                // in-progress recoverer are both dead.
                if(error.NativeErrorCode!=183) throw;
                legacy=NativeOwner.OpenChild(rootHandle.Handle,".core-execution-lock",true,null,false,true);
                NativeOwner.CheckDirectory(legacy,Sid,true);
                bool recovery=false;
                // A "recovering" file names a process in the middle of a takeover. If that process
                // is alive the result is BUSY, and if it is dead its stale marker permits
                // recovery.
                try { int recoveryPid=ParsePid(NativeOwner.Read(legacy,"recovering",Sid)); try { using(SafeFileHandle recoveryProcess=Alive(recoveryPid)) throw new Failure("BUSY"); } catch(Failure failure) { if(failure.Code!="ESRCH") throw; } recovery=true; }
                catch(Win32Exception missing) { if(missing.NativeErrorCode!=2) throw; }
                int confirmed=0;
                // A missing owner file is tolerated only during recovery, where a dead recoverer
                // may have stopped between removing and rewriting it.
                try { confirmed=Owner(legacy); } catch(Win32Exception missing) { if(missing.NativeErrorCode!=2||!recovery) throw new Failure("UNSAFE"); }
                if(confirmed!=0) { try { using(SafeFileHandle currentProcess=Alive(confirmed)) throw new Failure("BUSY"); } catch(Failure failure) { if(failure.Code!="ESRCH") throw; } }
                if(recovery) RemoveIfPresent(legacy,"recovering");
                // Our recovery marker is written before the owner is replaced, and the owner is
                // then re-read so a concurrent replacement since the check yields BUSY.
                NativeOwner.CreateText(legacy,"recovering",Sid,pid.ToString());
                if(confirmed!=0&&Owner(legacy)!=confirmed) throw new Failure("BUSY");
                RemoveIfPresent(legacy,"owner");
                NativeOwner.CreateText(legacy,"owner",Sid,pid.ToString());
                RemoveIfPresent(legacy,"recovering");
                owned=true;
            }
            if(owned) {
                // If the owner file has vanished since it was written, it is written again with
                // our pid.
                try { NativeOwner.Read(legacy,"owner",Sid); } catch(Win32Exception missing) { if(missing.NativeErrorCode!=2) throw; NativeOwner.Write(legacy,"owner",Sid,pid.ToString()); }
            }
            // This handle on the owner file stays open until Cleanup or until the hold fails.
            OwnerPin=NativeOwner.PrivateFile(legacy,"owner",Sid,false,false);
            // A final re-read of the owner and a liveness check confirm the hold before any state
            // is published.
            if(Owner(legacy)!=pid) throw new Failure("BUSY");
            if(WaitForSingleObject(process,0)!=258) throw new Failure("ESRCH");
            // The locals are nulled after being moved into the static fields, so the finally block
            // below does not dispose them.
            Held=rootHandle; Mutex=mutex; Legacy=legacy; ProcessHandle=process; Root=root; Pid=pid;
            rootHandle=null; mutex=null; legacy=null; process=null;
            // Polls every 50 ms while holding Gate and stops once Held is null. When the held
            // process exits, it cleans up, ignores any errors, and ends the helper with code 0.
            new Thread(delegate() { while(true) { Thread.Sleep(50); bool entered=false; try { Monitor.Enter(Gate,ref entered); if(Held==null) break; if(WaitForSingleObject(ProcessHandle,0)!=258) { try { Cleanup(); } catch { } Environment.Exit(0); } } finally { if(entered) Monitor.Exit(Gate); } } }){IsBackground=true}.Start();
        }
        finally {
            // A failed hold may have opened OwnerPin without setting Held, so the pin is closed
            // here.
            if(Held==null&&OwnerPin!=null) { OwnerPin.Dispose(); OwnerPin=null; }
            if(legacy!=null) legacy.Dispose(); if(mutex!=null) mutex.Dispose(); if(rootHandle!=null) rootHandle.Dispose(); if(process!=null) process.Dispose();
        }
    }
    /// <summary>
    /// "read" and "released" work without a hold. "publish", "remove" and "release" need the
    /// currently held root, with paths compared case-insensitively.
    /// </summary>
    private static object Request(Dictionary<string,object> request,out bool exit) {
        exit=false;
        if(!request.ContainsKey("version")||!object.Equals(request["version"],1)||!request.ContainsKey("op")||!(request["op"] is string)||!request.ContainsKey("root")||!(request["root"] is string)) throw new Failure("PROTOCOL");
        string op=(string)request["op"], rootPath=(string)request["root"];
        if(op=="hold") { Hold(rootPath,Number(request.ContainsKey("pid")?request["pid"]:null)); return null; }
        if(op=="read"||op=="released") {
            using(NativeOwner.Root root=NativeOwner.PinRoot(rootPath,Sid,false)) {
                if(op=="released") {
                    int pid=Number(request.ContainsKey("pid")?request["pid"]:null);
                    // A missing lock directory counts as released, and otherwise the result is
                    // true when the owner file names a different pid.
                    SafeFileHandle legacy; try { legacy=NativeOwner.OpenChild(root.Handle,".core-execution-lock",true,null,false,false); } catch(Win32Exception error) { if(error.NativeErrorCode!=2) throw; return true; }
                    using(legacy) { NativeOwner.CheckDirectory(legacy,Sid,true); try { return Owner(legacy)!=pid; } catch(Win32Exception error) { if(error.NativeErrorCode!=2) throw; throw new Failure("UNSAFE"); } }
                }
                // "read" returns the published record only if the lock owner equals the record's
                // pid and that process is alive, so a mismatch gives UNSAFE and a dead process
                // gives ESRCH.
                Dictionary<string,object> values=Endpoint(Json.DeserializeObject(NativeOwner.Read(root.Handle,".core-owner.json",Sid)));
                int recordPid=Number(values["pid"]);
                SafeFileHandle directory; try { directory=NativeOwner.OpenChild(root.Handle,".core-execution-lock",true,null,false,false); } catch(Win32Exception error) { if(error.NativeErrorCode!=2) throw; throw new Failure("UNSAFE"); }
                using(directory) { NativeOwner.CheckDirectory(directory,Sid,true); try { if(Owner(directory)!=recordPid) throw new Failure("UNSAFE"); } catch(Win32Exception error) { if(error.NativeErrorCode!=2) throw; throw new Failure("UNSAFE"); } using(SafeFileHandle process=Alive(recordPid)) {} }
                return values;
            }
        }
        if(Held==null||!string.Equals(rootPath,Root,StringComparison.OrdinalIgnoreCase)) throw new Failure("PROTOCOL");
        // The endpoint's pid must equal the held pid, and the lock's owner file must still name
        // it.
        if(op=="publish") { Dictionary<string,object> values=Endpoint(request.ContainsKey("endpoint")?request["endpoint"]:null); if(Number(values["pid"])!=Pid||Owner(Legacy)!=Pid) throw new Failure("UNSAFE"); NativeOwner.Write(Held.Handle,".core-owner.json",Sid,Json.Serialize(values)); return null; }
        if(op=="remove") { RemoveIfPresent(Held.Handle,".core-owner.json"); return null; }
        // Sets exit so that Main returns 0 after sending the success reply.
        if(op=="release") { Cleanup(); exit=true; return null; }
        throw new Failure("PROTOCOL");
    }
    /// <summary>
    /// Writes one JSON object per line and flushes at once so the caller can read each reply
    /// immediately.
    /// </summary>
    private static void Reply(bool ok,object data,string code) {
        Dictionary<string,object> value=new Dictionary<string,object>{{"version",1},{"ok",ok}};
        if(ok&&data!=null) value["data"]=data;
        if(!ok) { value["code"]=code; value["message"]="Core owner request rejected"; }
        Console.Out.WriteLine(Json.Serialize(value)); Console.Out.Flush();
    }
    private static int Main(string[] args) {
        // The only accepted argument prints a protocol identifier, and any other arguments exit
        // with 2.
        if(args.Length==1&&args[0]=="--protocol-version") { Console.WriteLine("fenmelin-core-owner/1"); return 0; }
        if(args.Length!=0) return 2;
        // The throwing UTF-8 decoder raises an exception on invalid input bytes instead of
        // substituting characters.
        Console.InputEncoding=new UTF8Encoding(false,true);
        Console.OutputEncoding=new UTF8Encoding(false);
        try {
            while(true) {
                StringBuilder line=new StringBuilder();
                int character;
                // Reads one character at a time up to a newline. A line longer than 16384
                // characters gets a PROTOCOL reply and exit code 2, and the finally block still
                // runs Cleanup.
                while((character=Console.In.Read())!=-1&&character!='\n') { if(line.Length>=16384) { Reply(false,null,"PROTOCOL"); return 2; } line.Append((char)character); }
                // End of input with an empty buffer ends the loop, while a final line without a
                // newline is still processed.
                if(character==-1&&line.Length==0) return 0;
                lock(Gate) {
                    // Errors map to codes: Failure keeps its own code, Win32 errors 2 or 3 give
                    // ENOENT, 32 or 183 give BUSY, and other Win32 errors give UNSAFE.
                    // ArgumentException gives PROTOCOL and anything else gives IO.
                    try {
                        // A character can take up to 3 UTF-8 bytes, so the byte count is checked
                        // separately from the character limit.
                        if(Encoding.UTF8.GetByteCount(line.ToString())>16384) throw new Failure("PROTOCOL");
                        Dictionary<string,object> request=Json.DeserializeObject(line.ToString()) as Dictionary<string,object>;
                        if(request==null) throw new Failure("PROTOCOL");
                        bool exit; object data=Request(request,out exit); Reply(true,data,null); if(exit) return 0;
                    }
                    catch(Failure error) { Reply(false,null,error.Code); }
                    catch(Win32Exception error) { Reply(false,null,error.NativeErrorCode==2||error.NativeErrorCode==3?"ENOENT":(error.NativeErrorCode==32||error.NativeErrorCode==183?"BUSY":"UNSAFE")); }
                    catch(InvalidDataException) { Reply(false,null,"UNSAFE"); }
                    catch(ArgumentException) { Reply(false,null,"PROTOCOL"); }
                    catch { Reply(false,null,"IO"); }
                }
            }
        } finally { lock(Gate) { try { Cleanup(); } catch { } } }
    }
}
