// 008: an ApiService made from an appsettings.json that 007's installer writes (CreateJson.CreateProductionJson),
// with its ApiDb databases pointed at ex008_portal, ex008_xlab and tenant "acme" = ex008_wp_acme, made anew
// from the shipped schemas; then adds a physician and a user and reads them back.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using InstallServerV20;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using WebPortal.Services;
using WebPortal.Types;

static class Example008
{
    const string Tenant = "acme";

    public static async Task<int> Run()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BackEnd.sln"))) root = Path.GetDirectoryName(root);
        using (var cn = new MySqlConnection("Server=127.0.0.1;Port=3306;User ID=backend;Password=backend"))
        {
            cn.Open();
            foreach (var (db, schema) in new[] { ("ex008_portal", "008_WebPortalServices/sql/portal.sql"),
                ("ex008_xlab", "stubs/xLab/xlab.sql"), ("ex008_wp_" + Tenant, "008_WebPortalServices/sql/client.sql") })
                cn.Execute($"DROP DATABASE IF EXISTS `{db}`; CREATE DATABASE `{db}`; USE `{db}`;"
                    + File.ReadAllText(Path.Combine(root, schema)));
        }

        // The installer writes the file from its template (server 127.0.0.1); the databases get this example's names.
        string settings = Path.Combine(Path.GetTempPath(), "example008_appsettings.json");
        if (!CreateJson.CreateProductionJson(settings, "5443", "127.0.0.1", "portal.pfx"))
        {
            Console.WriteLine("appsettings.json: " + CreateJson.JsonError);
            return 1;
        }
        var json = JObject.Parse(File.ReadAllText(settings));
        json["ApiDb"]["portal"]["database"] = "ex008_portal";
        json["ApiDb"]["xlab"]["database"] = "ex008_xlab";
        json["ApiDb"]["client_prefix"]["database"] = "ex008_wp_";
        File.WriteAllText(settings, json.ToString());

        var api = new ApiService(settings, NullLogger<ApiService>.Instance);

        await api.AddPhysician(Tenant, new PhysicianAddModel { code = "D1", upin = "U1", lastName = "Adams", firstName = "Ann", enabled = true });
        var docs = await api.PagedGetPhysicians(Tenant, new SyncfusionGridReqModel { Take = -1 });
        Console.WriteLine($"physicians ({docs.Count}): " + string.Join(", ", docs.Result.Select(d => $"{d.code} {d.lastName}")));

        var user = await api.AddUser(Tenant, new UserAddModel { code = "JD", username = "jdoe", firstName = "Jane", lastName = "Doe",
            password = "secret", homePage = "/dashboard", enabled = true });
        Console.WriteLine($"user {user.id}: {(await api.GetUserByCode(Tenant, "JD")).username}");
        return 0;
    }
}
