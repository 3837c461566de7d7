// Stand-in for the GalnoRia game server, which is not rebuilt here: it prints a line to stdout
// and one to stderr, as the real server does, then runs until it is killed.
using System;
using System.Diagnostics;
using System.Threading;

public static class GalnoRiaServer
{
    public static void Main()
    {
        Console.WriteLine("GalnoRiaServer pid " + Process.GetCurrentProcess().Id + " in " + Environment.CurrentDirectory);
        Console.Error.WriteLine("GalnoRiaServer stderr line");
        Thread.Sleep(Timeout.Infinite);
    }
}
