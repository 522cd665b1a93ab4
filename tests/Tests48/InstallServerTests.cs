/*
 * Exercises CreateJson writing the production appsettings and LorvoLix settings from embedded JSON
 * templates, reading them back through Read and its static accessors, and AddFirewallRule's
 * failure path. Each test instance gets its own temp folder, made in the constructor and deleted
 * with its contents in Dispose. Results and errors are checked through static members
 * (appsettings, JsonError, AddrRuleError), so what one call leaves there is visible to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using InstallServerV20;
using Newtonsoft.Json.Linq;
using Xunit;

public class InstallServerTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives every test instance a distinct folder under the temp path.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "t007_" + Guid.NewGuid().ToString("N"));

    public InstallServerTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Loads the named template text from the InstallServerV20 assembly's resources, so
    /// expectations follow the defaults the installer ships with.
    /// </summary>
    static JObject Template(string name) =>
        JObject.Parse(new ResourceManager("InstallServerV20.Properties.Resources", typeof(CreateJson).Assembly).GetString(name));

    [Fact]
    public void ProductionJsonIsWrittenAndItsPortReadBack()
    {
        string path = Path.Combine(dir, "appsettings.json");
        // Pre-filling with non-JSON text shows the file is overwritten, not merged.
        File.WriteAllText(path, "old");
        Assert.True(CreateJson.CreateProductionJson(path, "7443", "db.lab.local", "lab.pfx", "c2VjcmV0", true));

        string text = File.ReadAllText(path);
        // A line break followed by two spaces before "Kestrel" shows the JSON is written indented.
        Assert.Contains(Environment.NewLine + "  \"Kestrel\"", text);   // indented
        var json = JObject.Parse(text);
        var https = json["Kestrel"]["EndPoints"]["Https"];
        Assert.Equal("https://+:7443", (string)https["Url"]);
        Assert.Equal("../data/lab.pfx", (string)https["Certificate"]["Path"]);
        Assert.Equal("c2VjcmV0", (string)https["Certificate"]["Password"]);
        // The shape 008 reads: three connections, each with the same five keys, one host for all.
        foreach (string db in new[] { "portal", "xlab", "client_prefix" })
        {
            var entry = (JObject)json["ApiDb"][db];
            Assert.Equal(new[] { "database", "password", "port", "server", "user" }, entry.Properties().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("db.lab.local", (string)entry["server"]);
        }

        CreateJson.Read(path);
        Assert.Equal("7443", CreateJson.GetHttpsPort());

        // A null password writes an empty string rather than keeping the one written before.
        Assert.True(CreateJson.CreateProductionJson(path, "7443", "db.lab.local", "lab.pfx", null, true));
        CreateJson.Read(path);
        Assert.Equal("", (string)CreateJson.appsettings["Kestrel"]["EndPoints"]["Https"]["Certificate"]["Password"]);
    }

    [Fact]
    public void BlankArgumentsAndUnaskedPasswordKeepTheTemplate()
    {
        string path = Path.Combine(dir, "appsettings.json");
        // A blank port, empty host and null certificate keep the template values, and with the
        // last flag false the password argument is ignored, so the file must equal the template
        // exactly.
        Assert.True(CreateJson.CreateProductionJson(path, " ", "", null, "not-written", false));
        Assert.True(JToken.DeepEquals(Template("appsettingsdefault"), JObject.Parse(File.ReadAllText(path))));
    }

    [Fact]
    public void LorvoLixSettingsAreWrittenAndReadBack()
    {
        string path = Path.Combine(dir, "wpdssettings.json");
        Assert.True(CreateJson.CreateLorvoLixSettings(path, "6200"));
        CreateJson.Read(path);
        var values = CreateJson.LorvoLixToDictionary();

        var expected = Template("wpdssettingdefault")["LORVOLIX"];
        // Five entries: the port given here plus four copied unchanged from the template's
        // LORVOLIX section.
        Assert.Equal(5, values.Count);
        Assert.Equal("6200", values["port_number"]);
        foreach (string key in new[] { "connection_limit", "report_period", "use_tls", "log_level" })
            Assert.Equal((string)expected[key], values[key]);
    }

    [Fact]
    public void UnwritablePathReturnsFalseWithTheReason()
    {
        string path = Path.Combine(dir, "missing", "settings.json");
        // The parent folder does not exist, so the write fails, false is returned and JsonError
        // holds the error text naming the path.
        Assert.False(CreateJson.CreateProductionJson(path, "7443", "db", "lab.pfx"));
        Assert.Contains("missing", CreateJson.JsonError);
        // Cleared between the calls so the next assertion proves CreateLorvoLixSettings sets
        // JsonError itself.
        CreateJson.JsonError = null;
        Assert.False(CreateJson.CreateLorvoLixSettings(path, "6200"));
        Assert.Contains("missing", CreateJson.JsonError);
    }

    [Fact]
    public void FirewallRuleFailsWithTheRuntimesReasonWithoutWindowsFirewall()
    {
        // Reset first because AddrRuleError is static and may still hold text from an earlier
        // call.
        AddFirewallRule.AddrRuleError = string.Empty;
        // Where Windows Firewall is absent, the runtime's error (containing "activation") is
        // reported through AddrRuleError and the call returns false.
        Assert.False(AddFirewallRule.AddFireWallRule(7443, "t007 rule"));
        Assert.Contains("activation", AddFirewallRule.AddrRuleError);
    }
}
