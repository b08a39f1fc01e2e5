// Stand-in for Node.js for Windows, which can't be had here: runs this machine's node with the same
// arguments, its output and error streams passed through, and returns node's exit code.
using System.Diagnostics;
using System.Linq;

internal class Node {
    private static int Main(string[] args) {
        Process p = Process.Start(new ProcessStartInfo("node", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute=false });
        p.WaitForExit();
        return p.ExitCode;
    }
}
