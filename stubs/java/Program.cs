// Stand-in for the program's own Java (Java\bin\java.exe), which cannot ship: hands its arguments
// to this machine's java and returns its exit code.
using System.Diagnostics;
using System.Linq;

class Program
{
    static int Main(string[] args)
    {
        ProcessStartInfo java = new ProcessStartInfo("java", string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        using (Process process = Process.Start(java))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
