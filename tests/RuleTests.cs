using System;
using System.IO;
using System.Linq;
using Xunit;

public class RuleTests {
    private static string NewFolder() { string d=Path.Combine(Path.GetTempPath(),"rules-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    [Fact]
    public void EntryDestinationStripsPrefixAndRefusesEscapes() {
        string root=NewFolder();
        Assert.Equal(Path.Combine(root,"_internal","Qt6Core.dll"),Launcher.EntryDestination(root,"StacjaGuard/_internal/Qt6Core.dll"));
        Assert.Equal(Path.Combine(root,"a","b.txt"),Launcher.EntryDestination(root,"StacjaGuard\\a\\b.txt"));
        foreach (string bad in new[]{"Other/a.txt","StacjaGuard/","StacjaGuard/../a.txt","StacjaGuard/./a.txt","StacjaGuard/a//b.txt","StacjaGuard/a./b.txt","StacjaGuard/a /b.txt","StacjaGuard/C:a.txt","StacjaGuard//etc/passwd"})
            Assert.Throws<IOException>(() => Launcher.EntryDestination(root,bad));
    }

    [Fact]
    public void QuoteEscapesBackslashesBeforeQuotesAndAtTheEnd() {
        Assert.Equal("\"a\\\\\\\"b\"",Launcher.Quote("a\\\"b"));
        Assert.Equal("\"C:\\d\\\\\"",Launcher.Quote("C:\\d\\"));
        Assert.Throws<ArgumentException>(() => Launcher.Quote("a\0b"));
    }

    [Fact]
    public void RemoveRuntimeDeletesOnlySessionFoldersWithoutLinks() {
        string parent=NewFolder(), session=Path.Combine(parent,"StacjaGuard-1.7.7-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(session,"_internal")); File.WriteAllText(Path.Combine(session,"_internal","a.txt"),"a");
        Launcher.RemoveRuntime(session);
        Assert.False(Directory.Exists(session));
        string other=Path.Combine(parent,"Other"); Directory.CreateDirectory(other);
        Assert.Throws<IOException>(() => Launcher.RemoveRuntime(other));
        Assert.True(Directory.Exists(other));
        string outside=NewFolder(); File.WriteAllText(Path.Combine(outside,"keep.txt"),"keep");
        Directory.CreateDirectory(Path.Combine(session,"_internal")); File.WriteAllText(Path.Combine(session,"_internal","a.txt"),"a");
        Link(outside,Path.Combine(session,"_internal","link"));
        Assert.Throws<IOException>(() => Launcher.RemoveRuntime(session));
        Assert.True(File.Exists(Path.Combine(session,"_internal","a.txt")));
        Assert.True(File.Exists(Path.Combine(outside,"keep.txt")));
    }

    internal static void Link(string target,string link) { System.Diagnostics.Process.Start("ln",string.Format("-s \"{0}\" \"{1}\"",target,link)).WaitForExit(); }
}
