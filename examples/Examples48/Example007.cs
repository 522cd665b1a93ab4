// 007: writes the web service's appsettings.json and the LORVOLIX settings file into a scratch
// folder, reads them back, and tries to open a firewall port (Windows only).
using System;
using System.IO;
using InstallServerV20;

static class Example007
{
    public static int Run()
    {
        string dir = Path.Combine(Path.GetTempPath(), "example007");
        Directory.CreateDirectory(dir);

        string appsettings = Path.Combine(dir, "appsettings.json");
        // On failure, CreateJson.JsonError holds the reason and the run stops with 1.
        if (!CreateJson.CreateProductionJson(appsettings, "5443", "127.0.0.1", "portal.pfx", "secret", true))
        {
            Console.WriteLine("appsettings.json: " + CreateJson.JsonError);
            return 1;
        }
        // Read loads the file written above, and GetHttpsPort then answers from it.
        CreateJson.Read(appsettings);
        Console.WriteLine(appsettings + ": https port " + CreateJson.GetHttpsPort());

        string lorvolix = Path.Combine(dir, "wpdssettings.json");
        // The LORVOLIX settings file is checked the same way as appsettings.json.
        if (!CreateJson.CreateLorvoLixSettings(lorvolix, "5100"))
        {
            Console.WriteLine("LORVOLIX settings: " + CreateJson.JsonError);
            return 1;
        }
        CreateJson.Read(lorvolix);
        // Prints each key and value that LorvoLixToDictionary returns for the file just read.
        foreach (var pair in CreateJson.LorvoLixToDictionary())
            Console.WriteLine(lorvolix + ": " + pair.Key + " = " + pair.Value);

        // Opening the port can fail, for example off Windows; the run returns 0 either way.
        if (AddFirewallRule.AddFireWallRule(5443, "Web Portal"))
            Console.WriteLine("firewall: port 5443 opened");
        else
            Console.WriteLine("firewall: " + AddFirewallRule.AddrRuleError);
        return 0;
    }
}
