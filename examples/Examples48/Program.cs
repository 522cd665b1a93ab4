// Runs one part's example on the running services: Examples48.exe <part number>, e.g. 002.
using System;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "007": return Example007.Run();
            case "006": return Example006.Run();
            case "002": return Example002.Run();
            default:
                Console.WriteLine("usage: Examples48.exe 002|006|007");
                return 2;
        }
    }
}
