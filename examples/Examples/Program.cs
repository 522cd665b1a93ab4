// Runs one part's example on the running services: Examples <part number>, e.g. Examples 001.
using System;
using System.Threading.Tasks;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "008": return await Example008.Run();
            case "001": return await Example001.Run();
            case "003": return Example003.Run();
            case "009": return await Example009.Run();
            default:
                Console.WriteLine("usage: Examples 001|003|008|009");
                return 2;
        }
    }
}
