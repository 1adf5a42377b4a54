using System;
using System.IO;
using System.Text;
using System.Linq;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Globalization;

internal static partial class RaldaniaWindowsBrokerNative
{
    internal sealed class RuntimeProfileStartup:IDisposable{
        private struct Info{internal uint attributes,createdLow,createdHigh,accessLow,accessHigh,writeLow,writeHigh,volume,sizeHigh,sizeLow,links,idHigh,idLow;}
        private readonly List<IntPtr> pins=new List<IntPtr>();private readonly List<Dictionary<string,object>> guards=new List<Dictionary<string,object>>();
        private RuntimeSerialization owner;private IntPtr lifetime,work,startupAck;private readonly string home,root;private readonly ulong deadline;private bool creationHeld,transferred;private readonly bool setupJob,residentRole;private readonly string accountPurpose;
        private Dictionary<string,object> servicing,payload;private static readonly object CreationGate=new object();
        private Mutex controller;private bool controllerHeld;
        [DllImport("kernel32.dll",SetLastError=true)]private static extern bool CreatePipe(out IntPtr read,out IntPtr write,ref SecurityAttributes security,uint size);
        [DllImport("kernel32.dll",SetLastError=true)][return:MarshalAs(UnmanagedType.Bool)]private static extern bool PeekNamedPipe(IntPtr pipe,IntPtr buffer,uint size,IntPtr read,out uint available,IntPtr left);[DllImport("kernel32.dll",EntryPoint="ReadFile",SetLastError=true)][return:MarshalAs(UnmanagedType.Bool)]private static extern bool ReadAck(IntPtr pipe,byte[] buffer,uint count,out uint read,IntPtr overlapped);
        [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetFileInformationByHandle(IntPtr value,out Info info);
        [DllImport("kernel32.dll",SetLastError=true)]private static extern bool SetHandleInformation(IntPtr value,uint mask,uint flags);[DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetHandleInformation(IntPtr value,out uint flags);
        internal static void CheckDeadline(ulong value){if(RuntimeSerialization.GetTickCount64()>=value)throw new IOException("runtime_startup_timeout");}
        /// <summary>
        /// Clears HANDLE_FLAG_INHERIT, then reads the flags back to confirm the bit really is off.
        /// </summary>
        internal static void NonInherited(IntPtr value){uint flags;if(!SetHandleInformation(value,1,0)||!GetHandleInformation(value,out flags)||(flags&1)!=0)throw new IOException("runtime_custody_inheritance");}
        [DllImport("kernel32.dll",EntryPoint="CreateFileMappingW",SetLastError=true,CharSet=CharSet.Unicode)]private static extern IntPtr CreateMapping(IntPtr file,IntPtr security,uint protection,uint high,uint low,string name);
        [DllImport("kernel32.dll",EntryPoint="MapViewOfFile",SetLastError=true)]private static extern IntPtr Map(IntPtr mapping,uint access,uint high,uint low,UIntPtr length);[DllImport("kernel32.dll",EntryPoint="UnmapViewOfFile")]private static extern bool Unmap(IntPtr view);
        /// <summary>
        /// Example: volume 0x1a2b, id high 0 and id low 5 give "00001a2b:0000000000000005".
        /// </summary>
        private static string Identity(Info info){return info.volume.ToString("x8")+":"+info.idHigh.ToString("x8")+info.idLow.ToString("x8");}
        /// <summary>
        /// Opens with GENERIC_READ|READ_CONTROL and OPEN_EXISTING. Files share read only, so nobody
        /// can write or delete them while pinned. FILE_FLAG_OPEN_REPARSE_POINT opens a link itself
        /// rather than its target, and backup semantics is needed to open directories. The handle
        /// joins pins before any check, so Dispose closes it if a check throws. Reparse points are
        /// rejected, files must have exactly one hard link, and the final path must match the
        /// requested one. For example, "\\?\C:\" strips and trims to "C:", as does "C:\".
        /// </summary>
        private IntPtr Hold(string path,bool directory){IntPtr handle=CreateFile(path,unchecked((uint)(0x80000000|0x00020000)),(uint)(directory?3:1),IntPtr.Zero,3,unchecked((uint)(0x00200000|(directory?0x02000000:0))),IntPtr.Zero);if(handle==InvalidHandleValue)throw new IOException("runtime_custody_open");pins.Add(handle);NonInherited(handle);Info info;var finalPath=new StringBuilder(32768);uint result=GetFinalPathNameByHandle(handle,finalPath,(uint)finalPath.Capacity,0);if(!GetFileInformationByHandle(handle,out info)||(info.attributes&0x410)!=(directory?0x10u:0u)||(!directory&&info.links!=1)||result==0||result>=(uint)finalPath.Capacity||!string.Equals(finalPath.ToString().Replace(@"\\?\","").TrimEnd('\\'),path.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new IOException("runtime_custody_path");guards.Add(new Dictionary<string,object>{{"handle",handle.ToInt64().ToString(CultureInfo.InvariantCulture)},{"path",path},{"volume",info.volume},{"file_id",(((ulong)info.idHigh<<32)|info.idLow).ToString(CultureInfo.InvariantCulture)}});return handle;}
        internal RuntimeProfileStartup(string home,string root,Dictionary<string,object> payload,ulong deadline,bool cold,bool setupJob=false,string accountPurpose="none",bool residentRole=false){
        this.home=home;this.root=root;this.payload=payload;this.deadline=deadline;this.setupJob=setupJob;this.accountPurpose=accountPurpose;this.residentRole=residentRole;if(residentRole&&setupJob)throw new IOException("runtime_resident_role");if(accountPurpose!="none"&&(!setupJob||accountPurpose!="connect"&&accountPurpose!="finish"))throw new IOException("runtime_startup_purpose");if(setupJob)throw new IOException("runtime_startup_job_role");try{
        if(home.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("runtime_local_ntfs_required");DriveInfo drive=new DriveInfo(Path.GetPathRoot(home));if((drive.DriveType!=DriveType.Fixed&&drive.DriveType!=DriveType.Removable)||drive.DriveFormat!="NTFS")throw new IOException("runtime_local_ntfs_required");
        // Cold creation is tried only on the first attempt. The owner and controller are released
        // before sleeping, so they are never held while waiting for the in-process gate.
        while(true){owner=Open(home,deadline,cold);cold=false;if(Monitor.TryEnter(CreationGate)){creationHeld=true;break;}owner.Dispose();owner=null;ReleaseController();CheckDeadline(deadline);Thread.Sleep(1);}
        // The exact key counts (2 and 5) reject records carrying extra fields.
        var current=RuntimeReadRecord(Path.Combine(home,"runtime","current"));var admission=RuntimeReadRecord(Path.Combine(home,"state","runtime","admission.json"));var stored=admission["payload"] as Dictionary<string,object>;if(current.Count!=2||admission.Count!=5||stored==null||RuntimeString(admission,"schema_version")!="raldania.plugin-runtime-admission.v2"||RuntimeString(admission,"installation_root")!=home||RuntimeString(admission,"owner_sid_hash")!=ReadCurrentIdentity().UserSidHash||RuntimeJson(stored)!=RuntimeJson(payload)||RuntimeJson(current)!=RuntimeJson(RuntimePointer(payload)))throw new IOException("runtime_custody_selection");
        servicing=RuntimeServicingRead(home,current);
        // Every ancestor directory of each pinned file is pinned, up to the drive root.
        HashSet<string> dirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);HashSet<string> files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(Dictionary<string,object> item in RuntimeFiles(payload))files.Add(Path.Combine(root,RuntimeString(item,"path").Replace('/',Path.DirectorySeparatorChar)));files.Add(Process.GetCurrentProcess().MainModule.FileName);files.Add(Path.Combine(home,"state","runtime","lifetime.v1"));files.Add(Path.Combine(home,"state","runtime","work.v1"));foreach(string path in files)for(string parent=Path.GetDirectoryName(path);parent!=null;parent=Path.GetDirectoryName(parent))dirs.Add(parent);dirs.Add(Path.Combine(home,"state","broker"));
        // Sorting by length opens every parent before its children, because a parent path is
        // always shorter. Equal lengths stay unordered.
        List<string> ordered=new List<string>(dirs);ordered.Sort(delegate(string a,string b){return a.Length.CompareTo(b.Length);});
        foreach(string path in ordered){CheckDeadline(deadline);IntPtr handle=Hold(path,true);if(path==Path.Combine(home,"state")||path==Path.Combine(home,"state","broker"))RuntimeSerialization.CheckSecurity(handle,1,true);}
        foreach(string path in files){CheckDeadline(deadline);IntPtr handle=Hold(path,false);if(path==Path.Combine(home,"state","runtime","lifetime.v1"))lifetime=handle;if(path==Path.Combine(home,"state","runtime","work.v1"))work=handle;}
        // Both markers must be empty, and their volume and file ids must match the servicing
        // record. A file replaced at the same path therefore fails.
        Info lifetimeInfo,workInfo;if(!GetFileInformationByHandle(lifetime,out lifetimeInfo)||!GetFileInformationByHandle(work,out workInfo)||Identity(lifetimeInfo)!=RuntimeString(servicing,"lifetime_identity")||Identity(workInfo)!=RuntimeString(servicing,"work_identity")||lifetimeInfo.sizeLow!=0||lifetimeInfo.sizeHigh!=0||workInfo.sizeLow!=0||workInfo.sizeHigh!=0)throw new IOException("runtime_custody_markers");RuntimeVerify(root,payload,true);CheckDeadline(deadline);}catch{Dispose();throw;}}
    /// <summary>
    /// Each pin is duplicated as inheritable with the same access, while the originals stay
    /// non-inheritable. map pairs each original with its duplicate so the lifetime and work values
    /// can be looked up. Duplicates already added to inherited stay there if a later step throws.
    /// </summary>
    internal IntPtr Handoff(List<IntPtr> inherited){owner.RequireOwned();CheckDeadline(deadline);var map=new Dictionary<long,IntPtr>();var values=new List<object>();foreach(Dictionary<string,object> item in guards){IntPtr source=new IntPtr(long.Parse(RuntimeString(item,"handle"),CultureInfo.InvariantCulture)),dup;if(!DuplicateHandle(GetCurrentProcess(),source,GetCurrentProcess(),out dup,0,true,2))throw new IOException("runtime_custody_duplicate");inherited.Add(dup);map.Add(source.ToInt64(),dup);Dictionary<string,object> next=new Dictionary<string,object>(item);next["handle"]=dup.ToInt64().ToString(CultureInfo.InvariantCulture);values.Add(next);}IntPtr ownerDuplicate;if(!DuplicateHandle(GetCurrentProcess(),owner.NativeHandle,GetCurrentProcess(),out ownerDuplicate,0,true,2))throw new IOException("runtime_custody_duplicate");inherited.Add(ownerDuplicate);IntPtr parent;if(!DuplicateHandle(GetCurrentProcess(),GetCurrentProcess(),GetCurrentProcess(),out parent,0x00101000,true,0))throw new IOException("runtime_custody_parent");inherited.Add(parent);SecurityAttributes security=new SecurityAttributes();security.Length=Marshal.SizeOf(typeof(SecurityAttributes));security.InheritHandle=0;
        IntPtr child;
        // Both pipe ends are created non-inheritable, and then only the child's write end is made
        // inheritable.
        if(!CreatePipe(out startupAck,out child,ref security,ProcessQueryLimitedInformation))throw new IOException("runtime_startup_ack");inherited.Add(child);NonInherited(startupAck);if(!SetHandleInformation(child,1,1))throw new IOException("runtime_startup_ack");var envelope=new Dictionary<string,object>{{"startup_ack",child.ToInt64().ToString(CultureInfo.InvariantCulture)},{"schema_version",setupJob?"raldania.profile-startup-job.v1":"raldania.profile-startup.v1"},{"home",home},{"root",root},{"owner_sid_hash",ReadCurrentIdentity().UserSidHash},{"payload_digest",RuntimeString(payload,"digest")},{"generation",RuntimeString(servicing,"generation")},{"deadline_tick64",deadline.ToString(CultureInfo.InvariantCulture)},
                {"s",ownerDuplicate.ToInt64().ToString(CultureInfo.InvariantCulture)},{"l",map[lifetime.ToInt64()].ToInt64().ToString(CultureInfo.InvariantCulture)},{"r",map[work.ToInt64()].ToInt64().ToString(CultureInfo.InvariantCulture)},{"parent",parent.ToInt64().ToString(CultureInfo.InvariantCulture)},{"parent_pid",Process.GetCurrentProcess().Id},{"parent_image",Process.GetCurrentProcess().MainModule.FileName},{"guards",values}};
        envelope.Add("runtime_role",residentRole?"resident":"entry");
        if(setupJob){envelope.Add("job_kind","setup");envelope.Add("account_purpose",accountPurpose);}
        // The mapping is 262144 bytes. It starts with a 4-byte length and then the UTF-8 JSON,
        // hence the 262140-byte limit. The view is unmapped and the broker's mapping handle closed
        // in finally, so only the child's duplicate keeps the section alive.
        byte[] bytes=Encoding.UTF8.GetBytes(RuntimeJson(envelope));if(bytes.Length>262140)throw new IOException("runtime_custody_size");IntPtr mapping=CreateMapping(new IntPtr(-1),IntPtr.Zero,4,0,262144,null);IntPtr view=IntPtr.Zero;if(mapping==IntPtr.Zero)throw new IOException("runtime_custody_mapping");try{view=Map(mapping,2,0,0,UIntPtr.Zero);if(view==IntPtr.Zero)throw new IOException("runtime_custody_mapping");Marshal.WriteInt32(view,bytes.Length);Marshal.Copy(bytes,0,IntPtr.Add(view,4),bytes.Length);Unmap(view);view=IntPtr.Zero;IntPtr mapChild;if(!DuplicateHandle(GetCurrentProcess(),mapping,GetCurrentProcess(),out mapChild,5,true,0))throw new IOException("runtime_custody_mapping");inherited.Add(mapChild);return mapChild;}finally{if(view!=IntPtr.Zero)Unmap(view);CloseHandle(mapping);Clear(bytes);}}
    /// <summary>
    /// transferred is set first, so any later Dispose takes the transferred path. The work pin is
    /// closed here and removed from pins, so only the child's inherited duplicate remains.
    /// </summary>
    internal void BeforeCreate(){owner.RequireOwned();CheckDeadline(deadline);}internal void Created(){transferred=true;owner.Release();ReleaseController();if(creationHeld){Monitor.Exit(CreationGate);creationHeld=false;}if(work!=IntPtr.Zero){if(!CloseHandle(work))throw new IOException("runtime_work_close_failed");pins.Remove(work);work=IntPtr.Zero;}}
    internal void AwaitStartup(IntPtr child){if(!transferred)throw new IOException("runtime_startup_ack");
        // PeekNamedPipe polls without blocking so the deadline can be honored. Exactly one byte of
        // value 1 counts as ready.
        while(true){CheckDeadline(deadline);uint available;if(!PeekNamedPipe(startupAck,IntPtr.Zero,0,IntPtr.Zero,out available,IntPtr.Zero))throw new IOException("runtime_startup_refused");if(available>0){byte[] ready=new byte[1];uint observed;if(!ReadAck(startupAck,ready,1,out observed,IntPtr.Zero)||observed!=1||ready[0]!=1)throw new IOException("runtime_startup_refused");CheckDeadline(deadline);if(!CloseHandle(startupAck))throw new IOException("runtime_startup_ack_close");startupAck=IntPtr.Zero;RaldaniaStartupTrace.Mark("startup_ack_received");if(setupJob)StartupProgress.WriteLine("Raldania startup: runtime ready; starting request (limit 1000 ms).");return;}
        // A wait result other than WaitTimeout means the child has exited, or the wait failed. The
        // sleep is at most 2 ms and never runs past the deadline.
        if(WaitForSingleObject(child,0)!=WaitTimeout)throw new IOException("runtime_startup_refused");ulong now=RuntimeSerialization.GetTickCount64();if(now>=deadline)throw new IOException("runtime_startup_timeout");Thread.Sleep((int)Math.Min(2,deadline-now));}}
    private void ReleaseController(){if(controllerHeld){controller.ReleaseMutex();controllerHeld=false;}if(controller!=null){controller.Dispose();controller=null;}}
    public void Dispose(){if(creationHeld){Monitor.Exit(CreationGate);creationHeld=false;}if(startupAck!=IntPtr.Zero){if(!CloseHandle(startupAck))throw new IOException("runtime_startup_ack_close");startupAck=IntPtr.Zero;}if(transferred){if(work!=IntPtr.Zero){if(!CloseHandle(work))throw new IOException("runtime_work_close_failed");pins.Remove(work);work=IntPtr.Zero;}return;}
        // Pins close in reverse, so files close before directories and children before parents. A
        // failed close throws and leaves the remaining pins in the list.
        for(int index=pins.Count-1;index>=0;index--){if(!CloseHandle(pins[index]))throw new IOException("runtime_custody_close_failed");pins.RemoveAt(index);}if(owner!=null){owner.Dispose();owner=null;}ReleaseController();}
    /// <summary>
    /// The DACL is protected and grants only the current user. The name hashes the lowercased home,
    /// so differently cased spellings share one mutex.
    /// </summary>
    private RuntimeSerialization Open(string home,ulong deadline,bool cold){RuntimeSerialization owner=RuntimeSerialization.OpenExisting(home,deadline);if(owner.Outcome==RuntimeSerialization.Result.Absent&&cold){owner.Dispose();owner=null;MutexSecurity security=new MutexSecurity();using(WindowsIdentity windowsIdentity=WindowsIdentity.GetCurrent()){security.SetOwner(windowsIdentity.User);security.SetAccessRuleProtection(true,false);security.AddAccessRule(new MutexAccessRule(windowsIdentity.User,MutexRights.FullControl,AccessControlType.Allow));}bool created,acquired=false;bool abandoned=false;
        // The wait is bounded by the remaining deadline, capped at 3000 ms (30000 ms for setup
        // jobs). Zero means a single try. An abandoned mutex counts as acquired, and finally
        // records that so ReleaseController can release it on later failures.
        controller=new Mutex(false,"Global\\Raldania.RuntimeAdmission."+RaldaniaWindowsBrokerNative.Sha256Hex(home.ToLowerInvariant()),out created,security);try{RuntimeSerialization.ValidateControllerMutex(controller.SafeWaitHandle.DangerousGetHandle());CheckDeadline(deadline);ulong now=RuntimeSerialization.GetTickCount64();try{acquired=controller.WaitOne(now<deadline?(int)Math.Min(deadline-now,(ulong)(setupJob?30000:3000)):0);}catch(AbandonedMutexException){acquired=true;abandoned=true;}if(!acquired)throw new IOException("runtime_startup_timeout");owner=RuntimeSerialization.CreateController(home,deadline);if(abandoned&&(owner.Outcome==RuntimeSerialization.Result.Owned||owner.Outcome==RuntimeSerialization.Result.Abandoned)){owner.RecordAbandonment(home);owner.Dispose();owner=null;throw new IOException("runtime_servicing_recovery_required");}}finally{controllerHeld=acquired;}}
        // Any outcome other than Owned becomes "runtime_owner_" plus the lowercased outcome name,
        // for example "runtime_owner_absent".
        try{if(owner.Outcome==RuntimeSerialization.Result.Abandoned){owner.RecordAbandonment(home);throw new IOException("runtime_servicing_recovery_required");}if(owner.Outcome!=RuntimeSerialization.Result.Owned)throw new IOException("runtime_owner_"+owner.Outcome.ToString().ToLowerInvariant());owner.RequireOwned();CheckDeadline(deadline);return owner;}catch{if(owner!=null)owner.Dispose();throw;}}
    }
    private sealed partial class PhaseEnvelope{
        /// <summary>
        /// Only canonical decimals are accepted: no sign, spaces or leading zeros, and at most 20
        /// digits, since ulong's maximum has 20. "007" fails on the round trip, and "0" fails
        /// unless zero is allowed. The header is the bytes before the first LF, at most 1024 of
        /// them, limited to printable ASCII and tab.
        /// </summary>
        internal string Tuple,RequestId,Operation,Instance;internal ulong Deadline;private string server;private ulong sequence,account,memory;private bool sealedTerminal;private static ulong Number(string value,bool zero=false){ulong result;if(string.IsNullOrEmpty(value)||value.Length>20||!ulong.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out result)||(!zero&&result==0)||result.ToString(CultureInfo.InvariantCulture)!=value)throw new NativeFailure(70);return result;}private static string[] Header(byte[] bytes){int end=Array.IndexOf(bytes,(byte)10);if(end<0||end>1024)throw new NativeFailure(70);for(int i=0;i<end;i++)if(bytes[i]!=9&&(bytes[i]<0x20||bytes[i]>0x7E))throw new NativeFailure(70);return Encoding.ASCII.GetString(bytes,0,end).Split('\t');}
        internal static PhaseEnvelope Read(byte[] bytes,HostConfiguration configuration){
            // The GUID must round-trip through "D", so only lowercase hyphenated form passes. The
            // deadline may be at most 1000 beyond PhaseTicks(). Tuple keeps fields 1–7 so later
            // phase frames can be bound to this request.
            string[] fields=Header(bytes);Guid request;if(fields.Length!=8||fields[0]!="RALDANIA_REQUEST_V2"||!IsLowerHex(fields[1],64)||!Guid.TryParseExact(fields[2],"D",out request)||request.ToString("D")!=fields[2]||fields[6]!=configuration.BrokerInstance||!IsLowerHex(fields[6],32))throw new NativeFailure(70);Number(fields[3]);Number(fields[4]);ulong deadline=Number(fields[7]);if(deadline>PhaseTicks()+1000)throw new NativeFailure(70);if(fields[5]!="recall"&&fields[5]!="capture"&&fields[5]!="turn_prompt"&&fields[5]!="hello"&&fields[5]!="status"&&fields[5]!="shutdown")throw new NativeFailure(70);if(fields[4]!=RuntimeProfileChild.Generation)throw new NativeFailure(70);return new PhaseEnvelope{Tuple=string.Join("\t",fields,1,7),RequestId=fields[2],Operation=fields[5],Instance=fields[6],Deadline=deadline};
        }
        internal static bool Terminal(byte[] bytes){string[] f=Header(bytes);if(f.Length!=16||f[0]!="RALDANIA_PHASE_V2"||(f[15]!="0"&&f[15]!="1"))throw new NativeFailure(70);return f[15]=="1";}
        /// <summary>
        /// Fields 1–7 must repeat the request tuple. Sequence starts at 1 and rises by one per
        /// frame, and a 33rd frame is rejected. The server id is fixed after the first frame. Both
        /// counters stay within 0..8 and never decrease. Once a terminal frame is accepted, every
        /// later frame fails.
        /// </summary>
        internal void Accept(byte[] bytes){string[] f=Header(bytes);bool terminal=Terminal(bytes);if(sealedTerminal||string.Join("\t",f,1,7)!=Tuple||Number(f[9])!=sequence+1||sequence>=32)throw new NativeFailure(70);Number(f[8]);if(server!=null&&server!=f[8])throw new NativeFailure(70);ulong a=Number(f[12],true),m=Number(f[13],true);if(a<account||m<memory||a>8||m>8)throw new NativeFailure(70);if(f[11].Length<1||f[11].Length>80)throw new NativeFailure(70);foreach(char c in f[11])if(!(c>='a'&&c<='z')&&!(c>='0'&&c<='9')&&c!='_')throw new NativeFailure(70);if(!terminal){if(f[11]!="none")throw new NativeFailure(70);if(f[10]=="received"){if(sequence!=0||a!=0||m!=0)throw new NativeFailure(70);}else if(f[10]=="admitted"){if(stage!="received"||a!=0||m!=0)throw new NativeFailure(70);}else if(f[10]=="started"){if((stage!="admitted"&&stage!="started")||a+m<=account+memory)throw new NativeFailure(70);}else throw new NativeFailure(70);}else{if(f[10]!="terminal"&&f[10]!="refused_queue")throw new NativeFailure(70);if(f[10]=="refused_queue"&&(stage!="received"||a!=0||m!=0||f[11]!="broker_deadline_refused"))throw new NativeFailure(70);if(f[11]=="none"&&stage!="admitted"&&stage!="started")throw new NativeFailure(70);}server=f[8];stage=f[10];sequence++;account=a;memory=m;sealedTerminal=terminal;}
    }
}
