// Stand-in for StacjaGuard.exe, the application that the launcher carries and starts. The real
// application is a separate program; this one only shows what the launcher handed it.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

internal static class Program {
    private static int Main(string[] args) {
        Console.WriteLine("StacjaGuard: ["+string.Join(" ",args)+"] w "+Environment.CurrentDirectory);
        if (args.Length==2 && args[0]=="--startup-self-test") File.WriteAllText(args[1],"OK");
        string pipe=Environment.GetEnvironmentVariable("STACJAGUARD_SINGLE_EXE_PIPE");
        // What the audit tab does to get an elevated instance: one line to the bridge, one byte back.
        if (args.Length==1 && args[0]=="--audit-tab" && pipe!=null) {
            using (NamedPipeClientStream client=new NamedPipeClientStream(".",pipe,PipeDirection.InOut)) {
                client.Connect(10000); byte[] line=Encoding.ASCII.GetBytes("Local\\StacjaGuard.AdminReady."+Guid.NewGuid().ToString("N")+"\n");
                client.Write(line,0,line.Length); client.Flush(); Console.WriteLine("Bridge: "+(char)client.ReadByte());
            }
        }
        return 0;
    }
}
