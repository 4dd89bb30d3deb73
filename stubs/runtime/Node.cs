/*
 * Stand-in for the bundled Windows node.exe, which this machine cannot run. It replaces itself with
 * this machine's `node`, given the same arguments, so node keeps this process's id, environment and
 * output, stops when this process is killed, and its exit code is this process's.
 */
using System;
using System.Runtime.InteropServices;

internal static class Node {
  [DllImport("libc", SetLastError = true)]
  private static extern int execvp(string file, string[] argv);

  private static int Main(string[] args) {
    string[] argv = new string[args.Length + 2];
    argv[0] = "node";
    args.CopyTo(argv, 1);
    execvp("node", argv);
    Console.Error.WriteLine("node could not be started: error " + Marshal.GetLastWin32Error());
    return 1;
  }
}
