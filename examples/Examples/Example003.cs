// 003 CommandLineParse.ParseCmdLine on a sample command line.
using System;
using CommandLineParser;

static class Example003
{
    public static int Run()
    {
        string[] cmdLine = { "/server=127.0.0.1", "/silent", "/filter=name=GLU", "notes.txt" };
        Console.WriteLine("command line: " + string.Join(" ", cmdLine));
        // Each pair the parser returns is printed as key = value. The arguments cover a switch
        // with a value, a bare switch, a value that holds a second '=' and a plain file name.
        foreach (var p in CommandLineParse.ParseCmdLine(cmdLine, "/"))
            Console.WriteLine($"  {p.Key} = {p.Value}");
        return 0;
    }
}
