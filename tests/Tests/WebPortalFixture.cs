using System;
using System.IO;
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using WebPortal.Services;
using Xunit;

// One portal, LIS and tenant database set for every 008 test class (collection "WebPortal", run one
// class at a time): databases t008_portal, t008_xlab and tenant "acme" = t008_wp_acme, made anew from
// the shipped schemas, and an ApiService built from an appsettings.json with that ApiDb section.
public class WebPortalFixture
{
    public const string Tenant = "acme";
    public const string Server = "Server=127.0.0.1;Port=3306;User ID=backend;Password=backend;AllowUserVariables=true";
    public static readonly string Root = FindRoot();
    public readonly string SettingsPath = Path.Combine(Path.GetTempPath(), "t008_appsettings.json");
    public readonly ApiService Api;

    public WebPortalFixture()
    {
        Recreate("t008_portal", "008_WebPortalServices/sql/portal.sql");
        Recreate("t008_xlab", "stubs/xLab/xlab.sql");
        Recreate("t008_wp_" + Tenant, "008_WebPortalServices/sql/client.sql");
        string Db(string name) =>
            "{\"server\":\"127.0.0.1\",\"port\":3306,\"user\":\"backend\",\"password\":\"backend\",\"database\":\"" + name + "\"}";
        File.WriteAllText(SettingsPath, "{\"ApiDb\":{\"portal\":" + Db("t008_portal") + ",\"xlab\":" + Db("t008_xlab")
            + ",\"client_prefix\":" + Db("t008_wp_") + "}}");
        Api = new ApiService(SettingsPath, NullLogger<ApiService>.Instance);
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "BackEnd.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    static void Recreate(string db, string schema)
    {
        using var cn = new MySqlConnection(Server);
        cn.Open();
        cn.Execute($"DROP DATABASE IF EXISTS `{db}`; CREATE DATABASE `{db}`; USE `{db}`;");
        cn.Execute(File.ReadAllText(Path.Combine(Root, schema)));
    }

    // Runs SQL on one of the three databases ("t008_xlab", "t008_wp_acme", ...).
    public static MySqlConnection Open(string db) => new MySqlConnection(Server + ";Database=" + db);
}

[CollectionDefinition("WebPortal")]
public class WebPortalCollection : ICollectionFixture<WebPortalFixture> { }
