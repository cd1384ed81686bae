using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
    private const string PipeVariable = "STACJAGUARD_SINGLE_EXE_PIPE";
    private static volatile bool stopping;
    private static NamedPipeServerStream bridge;
    private static readonly string OwnExe = Assembly.GetExecutingAssembly().Location;
    private static readonly Regex ReadyName = new Regex(@"\ALocal\\StacjaGuard\.AdminReady\.[0-9a-f]{32}\z");

    [StructLayout(LayoutKind.Sequential)] private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr result, out uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateDirectory(string path, ref SecurityAttributes security);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr pointer);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern uint GetWindowsDirectory(StringBuilder buffer, uint size);

    internal static bool Elevated() { using (WindowsIdentity id=WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
    internal static void NoReparseAncestors(string path) {
        // Checks the path and every ancestor. Parts that do not exist are skipped.
        for (DirectoryInfo d=new DirectoryInfo(Path.GetFullPath(path)); d!=null; d=d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("Folder zawiera dowiązanie/reparse point: "+d.FullName);
    }
    internal static string CreatePrivateDirectory(string parent,string name,bool admin) {
        parent=Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; NoReparseAncestors(parent); if (!Directory.Exists(parent) || Path.GetFileName(name)!=name || name=="." || name=="..") throw new IOException("Nieprawidłowy katalog roboczy.");
        // The separator is part of the prefix, so a sibling like "Temp2" does not pass for "Temp".
        string path=Path.GetFullPath(Path.Combine(parent,name)); if (!path.StartsWith(parent,StringComparison.OrdinalIgnoreCase)) throw new IOException("Katalog poza dozwoloną lokalizacją.");
        string owner; using (WindowsIdentity id=WindowsIdentity.GetCurrent()) owner=id.User.Value;
        // SY is SYSTEM and BA is Administrators. The admin folder is owned by Administrators. The
        // user folder is owned by the current user, who also gets full access. "P" blocks rules
        // inherited from the temp parent.
        string sddl=admin ? "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)" : "O:"+owner+"D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;FA;;;"+owner+")";
        IntPtr sd; uint size; if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl,1,out sd,out size)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { SecurityAttributes attrs=new SecurityAttributes{Length=Marshal.SizeOf(typeof(SecurityAttributes)),Descriptor=sd,Inherit=0}; if (!CreateDirectory(path,ref attrs)) throw new Win32Exception(Marshal.GetLastWin32Error()); }
        finally { LocalFree(sd); }
        return path;
    }
    private static string CreateRuntime(bool admin) {
        // An elevated run uses Windows\Temp instead of the user's temp path, which the same
        // unelevated user can write to.
        string parent; if (admin) { StringBuilder b=new StringBuilder(32768); uint n=GetWindowsDirectory(b,(uint)b.Capacity); if (n==0 || n>=b.Capacity) throw new IOException("Nie odczytano katalogu Windows."); parent=Path.Combine(b.ToString(),"Temp"); }
        else parent=Path.GetTempPath();
        return CreatePrivateDirectory(parent,"StacjaGuard-"+BuildInfo.Version+"-"+Guid.NewGuid().ToString("N"),admin);
    }
    internal static string EntryDestination(string root,string entry) {
        // 12 is the length of "StacjaGuard/". Every entry must start with this prefix, and the
        // prefix is stripped.
        string e=entry.Replace('\\','/'); if (!e.StartsWith("StacjaGuard/",StringComparison.Ordinal)) throw new IOException("Nieprawidłowy prefiks archiwum."); e=e.Substring(12);
        if (e.Length==0 || e.IndexOf(':')>=0 || e.StartsWith("/")) throw new IOException("Nieprawidłowa nazwa w archiwum.");
        // Windows drops trailing dots and spaces from names, so "a." and "a" would land on the
        // same file. Such segments are rejected, as are empty, "." and ".." segments.
        string relative=e.TrimEnd('/'); foreach (string seg in relative.Split('/')) if (seg=="." || seg==".." || seg.Length==0 || seg.TrimEnd('.',' ')!=seg) throw new IOException("Niedozwolona ścieżka w archiwum.");
        root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; string dest=Path.GetFullPath(Path.Combine(root,e.Replace('/',Path.DirectorySeparatorChar)));
        if (!dest.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new IOException("Ścieżka poza katalogiem programu.");
        return dest;
    }
    private static void Extract(string root,bool admin) {
        DirectorySecurity dirSecurity=null; FileSecurity fileSecurity=null;
        if (admin) { dirSecurity=new DirectorySecurity(); dirSecurity.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)"); fileSecurity=new FileSecurity(); fileSecurity.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)"); }
        using (Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("StacjaGuard.payload.zip")) {
            if (input==null) throw new IOException("Brak wbudowanego programu.");
            using (SHA256 sha=SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-","")!=BuildInfo.PayloadHash) throw new IOException("Uszkodzony plik EXE: suma kontrolna programu nie jest zgodna.");
            // ComputeHash reads to the end, so the stream is rewound before unzipping.
            input.Position=0;
            using (ZipArchive zip=new ZipArchive(input,ZipArchiveMode.Read)) {
                if (zip.Entries.Count>20000) throw new IOException("Nieprawidłowa liczba plików.");
                long total=0;
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // entry.Length is the declared size. The total is capped at 2^31 bytes, and
                    // checked makes an overflow throw instead of wrapping.
                    total=checked(total+entry.Length); if (total>2147483648L) throw new IOException("Przekroczono limit rozpakowania.");
                    string dest=EntryDestination(root,entry.FullName); string dir=entry.FullName.EndsWith("/")?dest:Path.GetDirectoryName(dest);
                    if (admin) Directory.CreateDirectory(dir,dirSecurity); else Directory.CreateDirectory(dir);
                    if (!entry.FullName.EndsWith("/")) {
                        using (Stream src=entry.Open())
                        using (FileStream dst=admin ? new FileStream(dest,FileMode.CreateNew,FileSystemRights.Write,FileShare.None,65536,FileOptions.SequentialScan,fileSecurity) : new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None)) src.CopyTo(dst);
                        // Compares the written size with the declared size.
                        if (new FileInfo(dest).Length!=entry.Length) throw new IOException("Niepełny plik programu.");
                    }
                }
            }
        }
        string[] required={"StacjaGuard.exe","_internal/python312.dll","_internal/Qt6Core.dll","_internal/PySide6/QtWidgets.pyd"};
        foreach (string r in required) if (!File.Exists(Path.Combine(root,r))) throw new IOException("Brak wymaganego składnika: "+r);
    }
    internal static void RemoveRuntime(string root) {
        // Only folders named for this version are deleted. The whole tree is checked for links
        // before the recursive delete.
        string full=Path.GetFullPath(root); if (!Path.GetFileName(full).StartsWith("StacjaGuard-"+BuildInfo.Version+"-",StringComparison.Ordinal)) throw new IOException("Odmowa usunięcia katalogu innego niż bieżąca sesja."); NoReparseAncestors(full); CheckTree(full,full+Path.DirectorySeparatorChar);
        Directory.Delete(full,true);
    }
    private static void CheckTree(string directory,string prefix) {
        foreach (string child in Directory.EnumerateFileSystemEntries(directory)) {
            if (!Path.GetFullPath(child).StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new IOException("Nieprawidłowa ścieżka sprzątania.");
            FileAttributes a=File.GetAttributes(child); if ((a & FileAttributes.ReparsePoint)!=0) throw new IOException("Odmowa podążania za dowiązaniem podczas sprzątania.");
            if ((a & FileAttributes.Directory)!=0) CheckTree(child,prefix);
        }
    }
    internal static string Quote(string text) {
        if (text.IndexOf('\0')>=0) throw new ArgumentException("NUL w parametrze."); StringBuilder s=new StringBuilder("\""); int backslashes=0;
        // A run of backslashes is doubled before a quote, plus one to escape the quote. Example:
        // a\"b becomes "a\\\"b".
        foreach (char c in text) { if (c=='\\') { backslashes++; continue; } if (c=='"') s.Append('\\',backslashes*2+1); else s.Append('\\',backslashes); s.Append(c); backslashes=0; }
        // Trailing backslashes are doubled so they do not escape the closing quote. Example: C:\d\
        // becomes "C:\d\\".
        s.Append('\\',backslashes*2); return s.Append('"').ToString();
    }
    private static string StartBridge() {
        string name="StacjaGuard.Launcher."+Guid.NewGuid().ToString("N");
        PipeSecurity security=new PipeSecurity();
        // Inherited rules are dropped. Network access is denied and only the current user is
        // allowed.
        security.SetAccessRuleProtection(true,false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));
        using (WindowsIdentity current=WindowsIdentity.GetCurrent()) security.AddAccessRule(new PipeAccessRule(current.User,PipeAccessRights.FullControl,AccessControlType.Allow));
        // One instance means one client at a time.
        bridge=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.None,256,256,security);
        Thread thread=new Thread(delegate() {
            while (!stopping) {
                try {
                    bridge.WaitForConnection();
                    StringBuilder b=new StringBuilder(); int c;
                    while (b.Length<=100 && (c=bridge.ReadByte())!=-1 && c!=10) b.Append((char)c);
                    byte outcome=69;
                    // Only a name matching the exact pattern is passed on. The elevated command
                    // line is otherwise fixed.
                    if (ReadyName.IsMatch(b.ToString())) {
                        try {
                            ProcessStartInfo si=new ProcessStartInfo(OwnExe,"--audit-tab --admin-ready-event "+Quote(b.ToString()));
                            // Verb "runas" needs UseShellExecute to be true.
                            si.UseShellExecute=true; si.Verb="runas"; si.WorkingDirectory=Path.GetDirectoryName(OwnExe);
                            using (Process started=Process.Start(si)) outcome=(byte)(started==null?69:49);
                        } catch (Win32Exception ex) { outcome=(byte)(ex.NativeErrorCode==1223?48:69); }
                    }
                    bridge.WriteByte(outcome); bridge.Flush(); bridge.Disconnect();
                } catch (Exception) { if(!stopping) { try { bridge.Disconnect(); } catch(Exception) {} } }
            }
        });
        // A background thread does not keep the process alive after Main returns.
        thread.IsBackground=true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
        return name;
    }
    [STAThread]
    private static int Main(string[] args) {
        string runtime=null; bool selfTest=args.Length==2 && args[0]=="--startup-self-test";
        try {
            bool admin=Elevated();
            if (args.Length==2 && args[0]=="--extract-portable") {
                string target=Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
                // The target folder is created here. CreateDirectory fails if it already exists.
                Extract(CreatePrivateDirectory(Path.GetDirectoryName(target),Path.GetFileName(target),admin),admin); return 0;
            }
            string arguments="";
            if (args.Length==1 && args[0]=="--audit-tab") arguments="--audit-tab";
            else if (args.Length==3 && args[0]=="--audit-tab" && args[1]=="--admin-ready-event" && ReadyName.IsMatch(args[2])) arguments="--audit-tab --admin-ready-event "+Quote(args[2]);
            else if (selfTest) arguments="--startup-self-test "+Quote(Path.GetFullPath(args[1]));
            else if (args.Length!=0) throw new ArgumentException("Nieprawidłowe parametry. Opcja wypakowania: --extract-portable NOWY_FOLDER");
            runtime=CreateRuntime(admin);
            Extract(runtime,admin);
            ProcessStartInfo child=new ProcessStartInfo(Path.Combine(runtime,"StacjaGuard.exe"),arguments);
            child.WorkingDirectory=runtime; child.UseShellExecute=false;
            // Any inherited pipe name is removed. Only an unelevated launcher hands a bridge to
            // the child.
            child.EnvironmentVariables.Remove(PipeVariable);
            if (!admin) { child.EnvironmentVariables[PipeVariable]=StartBridge(); }
            child.EnvironmentVariables["PYINSTALLER_RESET_ENVIRONMENT"]="1";
            // Outside Python paths could redirect the bundled interpreter.
            child.EnvironmentVariables.Remove("PYTHONPATH"); child.EnvironmentVariables.Remove("PYTHONHOME");
            using (Process p=Process.Start(child)) { if (p==null) throw new IOException("Nie udało się uruchomić StacjaGuard."); p.WaitForExit(); return p.ExitCode; }
        } catch (Exception ex) {
            try { Console.Error.WriteLine(ex.ToString()); } catch(Exception) {}
            // Self-test failures are written next to the given path instead of shown.
            if (selfTest) { try { File.WriteAllText(args[1]+".error.txt",ex.ToString()); } catch(Exception) {} }
            else MessageBox.Show("Nie udało się uruchomić StacjaGuard.\n\n"+ex.Message+"\n\nSprawdź wolne miejsce i dostęp do katalogu tymczasowego.","StacjaGuard",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        } finally {
            // stopping is set before disposing so the loop does not try to reconnect. Cleanup
            // errors are swallowed so the exit code is kept.
            stopping=true; if (bridge!=null) bridge.Dispose();
            if (runtime!=null) { try { RemoveRuntime(runtime); } catch(Exception) {} }
        }
    }
}
