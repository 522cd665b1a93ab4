using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using WebPortal.Services;
using Xunit;

// One portal, LIS and tenant database set for every 008 test class (collection "WebPortal", run one
// class at a time): databases PortalDb, XLabDb and tenant "acme" = TenantDb (named after the checkout's
// folder, so two checkouts don't share them), made anew from the shipped schemas, and an ApiService
// built from an appsettings.json with that ApiDb section.
public class WebPortalFixture
{
    public const string Tenant = "acme";
    public const string Server = "Server=127.0.0.1;Port=3306;User ID=backend;Password=backend;AllowUserVariables=true";
    public static readonly string Root = FindRoot();
    static readonly string Prefix = "t008_" + System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(Root), "[^A-Za-z0-9]", "_") + "_";
    public static readonly string PortalDb = Prefix + "portal", XLabDb = Prefix + "xlab", TenantDb = Prefix + "wp_" + Tenant;
    public readonly string SettingsPath = Path.Combine(Path.GetTempPath(), Prefix + "appsettings.json");
    public readonly ApiService Api;

    public WebPortalFixture()
    {
        Recreate(PortalDb, "008_WebPortalServices/sql/portal.sql");
        Recreate(XLabDb, "stubs/xLab/xlab.sql");
        Recreate(TenantDb, "008_WebPortalServices/sql/client.sql");
        string Db(string name) =>
            "{\"server\":\"127.0.0.1\",\"port\":3306,\"user\":\"backend\",\"password\":\"backend\",\"database\":\"" + name + "\"}";
        File.WriteAllText(SettingsPath, "{\"ApiDb\":{\"portal\":" + Db(PortalDb) + ",\"xlab\":" + Db(XLabDb)
            + ",\"client_prefix\":" + Db(Prefix + "wp_") + "}}");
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

    // A connection to one of the three databases (XLabDb, TenantDb, PortalDb).
    public static MySqlConnection Open(string db) => new MySqlConnection(Server + ";Database=" + db);

    // The first value (or row) one query gives, and the rows a statement touched; on the tenant unless db is given.
    public static T Q<T>(string sql, object p = null, string db = null)
    {
        using var cn = Open(db ?? TenantDb);
        return cn.QueryFirstOrDefault<T>(sql, p);
    }
    public static int Exec(string sql, object p = null, string db = null)
    {
        using var cn = Open(db ?? TenantDb);
        return cn.Execute(sql, p);
    }

    // stubs/PortalPeers (scripts/services.sh): the Web Portal Client at its root, LORVOLIX under api/lorvolix/.
    public static readonly string Peers = Environment.GetEnvironmentVariable("PORTAL_CLIENT_URL") ?? "http://127.0.0.1:5080/";
    public LorvolixHttpClient Lorvolix(ClaimsPrincipal user) => new(Api, new HttpClient { BaseAddress = new Uri(Peers + "api/lorvolix/") }, user);

    // What LORVOLIX's notification routes recorded (route, body), after the first `skip`.
    public static async Task<List<(string Route, string Body)>> Told(int skip = 0)
    {
        using var http = new HttpClient();
        return JsonNode.Parse(await http.GetStringAsync(Peers + "api/lorvolix/received")).AsArray()
            .Skip(skip).Select(n => ((string)n["route"], (string)n["body"])).ToList();
    }
}

[CollectionDefinition("WebPortal")]
public class WebPortalCollection : ICollectionFixture<WebPortalFixture> { }
