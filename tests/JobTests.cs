using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Each job runs the built launcher under mono, as a user starts it. WINDIR/Temp and TMPDIR are the
// same folder, so the runtime lands there whether the launcher counts as elevated or not. The path
// is short: mono keeps the bridge's socket in TMPDIR, and a socket path has at most 108 characters.
public class JobTests : IDisposable {
    private static readonly string Built=AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Eight hex characters keep parallel runs apart while leaving the socket path well under its
    /// limit.
    /// </summary>
    private readonly string dir=Path.Combine("/tmp","jobs-"+Guid.NewGuid().ToString("N").Substring(0,8));
    public JobTests() { Directory.CreateDirectory(Path.Combine(dir,"Temp")); }
    public void Dispose() { Directory.Delete(dir,true); }

    internal static string Run(string file,string arguments,string windir,out int code) {
        ProcessStartInfo si=new ProcessStartInfo(file,arguments) { UseShellExecute=false, RedirectStandardOutput=true };
        // HOME also points into the job's folder, so Dispose removes whatever the runtime writes
        // there.
        si.EnvironmentVariables.Remove("DISPLAY"); si.EnvironmentVariables["WINDIR"]=windir; si.EnvironmentVariables["TMPDIR"]=Path.Combine(windir,"Temp"); si.EnvironmentVariables["HOME"]=Path.Combine(windir,"Temp");
        // Output is read to the end before waiting, so a full pipe cannot stall the child.
        using (Process p=Process.Start(si)) { string output=p.StandardOutput.ReadToEnd(); p.WaitForExit(); code=p.ExitCode; return output; }
    }
    private string Launch(string arguments,out int code) { return Run("mono",Path.Combine(Built,"SingleExeLauncher.exe")+" "+arguments,dir,out code); }

    [Fact]
    public void NoArgumentsStartsTheApplicationAndRemovesItsFolder() {
        int code; string output=Launch("",out code);
        Assert.Equal(0,code);
        Assert.Contains("StacjaGuard: [] w "+Path.Combine(dir,"Temp","StacjaGuard-1.7.7-"),output);
        // Once the application exits, the launcher must have deleted its versioned runtime folder,
        // leaving Temp empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir,"Temp")));
    }

    [Fact]
    public void AuditTabUnelevatedStartsASecondLauncherThroughTheBridge() {
        // The copies sit under dir, so the chmod below makes them readable to the dropped user.
        string app=Path.Combine(dir,"app"); Directory.CreateDirectory(app);
        foreach (string f in new[]{"SingleExeLauncher.exe","SingleExeLauncher.exe.config","libwinapi.so"}) File.Copy(Path.Combine(Built,f),Path.Combine(app,f));
        // The dropped user needs to own Temp to create the runtime there as a non-elevated
        // process.
        int code; Run("chmod","-R a+rX "+dir,dir,out code); Run("chown","65534 "+Path.Combine(dir,"Temp"),dir,out code);
        string output=Run("setpriv","--reuid=65534 --regid=65534 --clear-groups mono "+Path.Combine(app,"SingleExeLauncher.exe")+" --audit-tab",dir,out code);
        Assert.Equal(0,code);
        Assert.Contains("StacjaGuard: [--audit-tab] w ",output);
        Assert.Contains("Bridge: 1",output);
        // The second launcher gets a per-run event name of 32 hex digits.
        Assert.Matches(@"StacjaGuard: \[--audit-tab --admin-ready-event Local\\StacjaGuard\.AdminReady\.[0-9a-f]{32}\] w ",output);
    }

    [Fact]
    public void StartupSelfTestGetsTheFullPathAndReportsFailures() {
        // The shell's cd makes self.txt relative, so the launcher has to expand it before passing
        // it on.
        int code; string output=Run("sh","-c \"cd "+dir+" && mono "+Path.Combine(Built,"SingleExeLauncher.exe")+" --startup-self-test self.txt\"",dir,out code);
        Assert.Equal(0,code);
        Assert.Contains("[--startup-self-test "+Path.Combine(dir,"self.txt")+"]",output);
        Assert.Equal("OK",File.ReadAllText(Path.Combine(dir,"self.txt")));
        // WINDIR points to a folder that does not exist, so unpacking fails and the error lands in
        // a file named after the target with .error.txt added.
        Run("mono",Path.Combine(Built,"SingleExeLauncher.exe")+" --startup-self-test "+Path.Combine(dir,"failed.txt"),Path.Combine(dir,"missing"),out code);
        Assert.Equal(1,code);
        Assert.Contains("IOException",File.ReadAllText(Path.Combine(dir,"failed.txt.error.txt")));
    }

    [Fact]
    public void ExtractPortableUnpacksIntoANewFolder() {
        string target=Path.Combine(dir,"portable");
        int code; Launch("--extract-portable "+target,out code);
        Assert.Equal(0,code);
        foreach (string f in new[]{"StacjaGuard.exe","_internal/python312.dll","_internal/Qt6Core.dll","_internal/PySide6/QtWidgets.pyd"}) Assert.True(File.Exists(Path.Combine(target,f)),f);
        // A new folder directly under the root lands there, not under the current folder.
        string top=Path.Combine(Path.GetPathRoot(dir),"portable-"+Guid.NewGuid().ToString("N").Substring(0,8));
        // top is outside dir, so Dispose would not remove it.
        try { Launch("--extract-portable "+top,out code); Assert.Equal(0,code); Assert.True(File.Exists(Path.Combine(top,"StacjaGuard.exe"))); }
        finally { if (Directory.Exists(top)) Directory.Delete(top,true); }
    }

    [Fact]
    public void ChangedPayloadIsRefused() {
        byte[] exe=File.ReadAllBytes(Path.Combine(Built,"SingleExeLauncher.exe")), head=new byte[64];
        using (Stream zip=typeof(Launcher).Assembly.GetManifestResourceStream("StacjaGuard.payload.zip")) zip.Read(head,0,head.Length);
        // First throws if the payload's first 64 bytes are not stored verbatim in the exe.
        int at=Enumerable.Range(0,exe.Length-head.Length).First(i => Enumerable.Range(0,head.Length).All(j => exe[i+j]==head[j]));
        // Offset 40 is inside those 64 bytes, so exactly one bit of the payload changes.
        exe[at+40]^=1; string bad=Path.Combine(dir,"SingleExeLauncher.exe"); File.WriteAllBytes(bad,exe);
        File.Copy(Path.Combine(Built,"SingleExeLauncher.exe.config"),bad+".config"); File.Copy(Path.Combine(Built,"libwinapi.so"),Path.Combine(dir,"libwinapi.so"));
        int code; Run("mono",bad+" --startup-self-test "+Path.Combine(dir,"self.txt"),dir,out code);
        Assert.Equal(1,code);
        Assert.Contains("suma kontrolna programu nie jest zgodna",File.ReadAllText(Path.Combine(dir,"self.txt.error.txt")));
    }
}
