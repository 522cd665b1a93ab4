/*
 * Exercises the portal's data services against the shared tenant. Physicians, users, catalogs,
 * lookup tables and settings go through ApiService, while rows are seeded and checked directly
 * with the fixture's Exec and Q helpers. Grid builds the paging, search and sort requests that the
 * paged getters take. AddDoc and AddUser create records whose secondary fields are derived from
 * the code. The LORVOLIX tests drive clients built for a principal that carries the tenant as
 * client_id, and compare counts of stored tokens and recorded calls taken before and after.
 * FreePort yields a loopback port with nothing listening, which lets the failure paths of both
 * HTTP clients be reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading.Tasks;
using Dapper;
using WebPortal.Services;
using WebPortal.Types;
using Xunit;
using static WebPortalFixture;

// 008's data layer, people, catalogs, lookups and LORVOLIX link, run through ApiService on tenant "acme".
// Each test uses codes of its own, so rows other tests leave in the shared tenant don't disturb it.
[Collection("WebPortal")]
public class WebPortalServicesTests
{
    /// <summary>
    /// Taken from the shared fixture in the constructor, so every test in the collection talks to
    /// the same service and database.
    /// </summary>
    readonly ApiService api;
    readonly WebPortalFixture fx;
    public WebPortalServicesTests(WebPortalFixture f) { fx = f; api = f.Api; }

    /// <summary>
    /// Builds a grid request. A null key means no Search entry and a null sort means no Sorted
    /// entry; otherwise each holds exactly one element, with a single field per search. Take
    /// defaults to -1, and the users test expects the whole match set back in that case, since
    /// Result.Length equals Count. The equal flag asks for an exact match instead of the substring
    /// match used by default.
    /// </summary>
    static SyncfusionGridReqModel Grid(string field = null, string key = null, int take = -1, int skip = 0,
        string sort = null, string dir = "ascending", Dictionary<string, object> prms = null, bool equal = false) => new()
    {
        Take = take, Skip = skip, Params = prms,
        Search = key == null ? null : new[] { new SyncfusionGridReqModel.SearchModel { Fields = new[] { field }, Key = key, isEqual = equal } },
        Sorted = sort == null ? null : new[] { new SyncfusionGridReqModel.SortModel { Name = sort, Direction = dir } }
    };

    /// <summary>
    /// Params with the named switch set to 1. The physician test shows that only the value 1 turns
    /// a switch on.
    /// </summary>
    static Dictionary<string, object> Show(string name) => new() { [name] = 1 };

    /// <summary>
    /// Upin and first name are built from the code, so code K5P1 yields upin UK5P1 and first name
    /// FK5P1. The upin lookups and duplicate checks below depend on that rule.
    /// </summary>
    Task<PhysicianViewModel> AddDoc(string code, string last, bool enabled = true)
        => api.AddPhysician(Tenant, new PhysicianAddModel { code = code, upin = "U" + code, lastName = last, firstName = "F" + code, enabled = enabled });

    // ---------- Physicians ----------

    [Fact]
    public async Task Physicians_are_added_found_and_edited()
    {
        // The id comes back from the add, and each lookup below must resolve to this same row.
        // Lookups by id take the id as a string.
        var a = await AddDoc("K5P1", "Adams");
        Assert.True(a.id > 0);
        Assert.Equal("Adams", (await api.GetPhysicianById(Tenant, a.id.ToString())).lastName);
        Assert.Equal(a.id, (await api.GetPhysicianByCode(Tenant, "K5P1")).id);
        Assert.Equal(a.id, (await api.GetPhysicianByUpin(Tenant, "UK5P1")).id);

        // The edit supplies the full record keyed by id. Both the returned model and a fresh read
        // by code must show the new last name.
        var edited = await api.EditPhysician(Tenant, new PhysicianEditModel { id = a.id, code = "K5P1", upin = "UK5P1", lastName = "Adamson", enabled = true });
        Assert.Equal("Adamson", edited.lastName);
        Assert.Equal("Adamson", (await api.GetPhysicianByCode(Tenant, "K5P1")).lastName);
    }

    [Fact]
    public async Task Physician_lookups_of_unknown_keys_and_edits_of_unknown_ids_give_null()
    {
        // Unknown keys give null rather than an exception, for both lookups and edits.
        Assert.Null(await api.GetPhysicianById(Tenant, "999999"));
        Assert.Null(await api.GetPhysicianByCode(Tenant, "NO-SUCH"));
        Assert.Null(await api.GetPhysicianByUpin(Tenant, "NO-SUCH"));
        Assert.Null(await api.EditPhysician(Tenant, new PhysicianEditModel { id = 999999, code = "K5PX" }));
    }

    [Fact]
    public async Task A_physician_with_a_code_or_upin_taken_is_refused()
    {
        // The first add claims code K5P2 and upin UK5P2. The second call reuses the code. The
        // third uses a fresh code but the taken upin, showing that either field alone triggers the
        // refusal.
        await AddDoc("K5P2", "Baker");
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => AddDoc("K5P2", "Other"));
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() =>
            api.AddPhysician(Tenant, new PhysicianAddModel { code = "K5P2b", upin = "UK5P2", enabled = true }));
    }

    [Fact]
    public async Task Paged_physicians_search_sort_page_and_hide_the_disabled()
    {
        // Four rows match the search K5G. The disabled Dunn5 is hidden by default, which leaves
        // three.
        await AddDoc("K5G1", "Cole5");
        await AddDoc("K5G2", "Abel5");
        await AddDoc("K5G3", "Bond5");
        await AddDoc("K5G4", "Dunn5", enabled: false);

        // Sorted by last name, the three visible rows are Abel5, Bond5, Cole5. Skip 1 and take 2
        // give Bond5 and Cole5, while Count stays 3 because it reports all matches, not the page
        // size.
        var page = await api.PagedGetPhysicians(Tenant, Grid("code", "K5G", sort: "lastName", take: 2, skip: 1));
        Assert.Equal(3, page.Count);
        Assert.Equal(1, page.Skip);
        Assert.Equal(new[] { "Bond5", "Cole5" }, page.Result.Select(p => p.lastName));

        // ShowDisabled brings Dunn5 back. The descending code sort puts its K5G4 first, so
        // Result[0] is the disabled row.
        var all = await api.PagedGetPhysicians(Tenant, Grid("code", "K5G", sort: "code", dir: "descending", prms: Show("ShowDisabled")));
        Assert.Equal(new[] { "K5G4", "K5G3", "K5G2", "K5G1" }, all.Result.Select(p => p.code));
        Assert.False(all.Result[0].enabled);

        // A default search is a substring match: bel5 finds Abel5 inside the last name.
        Assert.Equal("Abel5", (await api.PagedGetPhysicians(Tenant, Grid("lastName", "bel5"))).Result.Single().lastName);
        Assert.Equal("K5G3", (await api.PagedGetPhysicians(Tenant, Grid("upin", "UK5G3", equal: true))).Result.Single().code);
        // a field the grid may not search matches nothing; ShowDisabled other than 1 still hides
        Assert.Equal(0, (await api.PagedGetPhysicians(Tenant, Grid("firstName", "FK5G1"))).Count);
        // Passing ShowDisabled as 0 leaves the disabled row hidden, so Count stays at the three
        // enabled matches.
        Assert.Equal(3, (await api.PagedGetPhysicians(Tenant, Grid("code", "K5G", prms: new() { ["ShowDisabled"] = 0 }))).Count);
    }

    // ---------- Users ----------

    Task<UserViewModel> AddUser(string code, string password = "secret", bool enabled = true, WebPortalUser.eACL acl = 0)
        => api.AddUser(Tenant, new UserAddModel { code = code, username = "u" + code, firstName = "F" + code, lastName = "L" + code,
            password = password, homePage = "/home", enabled = enabled, acl = acl });

    /// <summary>
    /// Reads the stored password column directly, bypassing the service, so the tests can see
    /// exactly what was written.
    /// </summary>
    static string Hash(int id) => Q<string>("SELECT password FROM user WHERE user_id = @id", new { id });

    [Fact]
    public async Task Users_are_added_with_a_hash_found_and_edited()
    {
        // The password given is secret. The stored value must differ from it, which shows the add
        // stores a hash and not the plain text.
        var u = await AddUser("K5U1");
        Assert.True(u.id > 0);
        var hash = Hash(u.id);
        Assert.NotEqual("secret", hash);
        Assert.Equal("uK5U1", (await api.GetUserById(Tenant, u.id.ToString())).username);
        Assert.Equal(u.id, (await api.GetUserByCode(Tenant, "K5U1")).id);

        // This edit supplies a new password, so the stored hash must change, and it must not equal
        // the new plain text either.
        var e = await api.EditUser(Tenant, new UserEditModel { id = u.id, code = "K5U1", username = "uK5U1", firstName = "New",
            lastName = "Name", password = "other", homePage = "/x", enabled = true, acl = WebPortalUser.eACL.Admin_Api_Users_Master_Getter });
        Assert.Equal("New", e.firstName);
        var stored = await api.GetUserByCode(Tenant, "K5U1");
        // The test expects this ACL value to round-trip and serialize to 1.
        Assert.Equal(("New", "/x", 1L), (stored.firstName, stored.homePage, stored.Permissions.Serialize()));
        Assert.DoesNotContain(Hash(u.id), new[] { hash, "other" });
    }

    [Fact]
    public async Task Editing_a_user_without_a_password_keeps_the_hash_and_unknown_ids_give_null()
    {
        // The hash captured before the edit is the baseline. Editing with a null password must
        // leave the column exactly as it was.
        var u = await AddUser("K5U2");
        var hash = Hash(u.id);
        Assert.NotNull(await api.EditUser(Tenant, new UserEditModel { id = u.id, code = "K5U2", username = "uK5U2", password = null, enabled = true }));
        Assert.Equal(hash, Hash(u.id));

        // An edit of an unknown id returns null even when it carries a password.
        Assert.Null(await api.EditUser(Tenant, new UserEditModel { id = 999999, code = "K5UX", username = "uK5UX", password = "p" }));
        Assert.Null(await api.GetUserById(Tenant, "999999"));
        Assert.Null(await api.GetUserByCode(Tenant, "NO-SUCH"));
    }

    [Fact]
    public async Task A_user_with_a_code_or_username_taken_is_refused()
    {
        // The second AddUser repeats both code and username. The next call changes only the code,
        // so a taken username alone is enough to refuse.
        await AddUser("K5U3");
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => AddUser("K5U3"));
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() =>
            api.AddUser(Tenant, new UserAddModel { code = "K5U3b", username = "uK5U3", password = "p" }));
    }

    [Fact]
    public async Task Paged_users_hide_the_system_admin_and_the_disabled_unless_asked()
    {
        await AddUser("K5V1");
        await AddUser("K5V2", enabled: false);
        // Makes sure a WpSysAdmin row exists, so the check that it is hidden below has something
        // to hide.
        if (await api.GetUserByCode(Tenant, "WpSysAdmin") == null)
            await AddUser("WpSysAdmin");

        // With no params, both the disabled K5V2 and WpSysAdmin are left out.
        var plain = await api.PagedGetUsers(Tenant, Grid());
        Assert.Contains(plain.Result, u => u.code == "K5V1");
        Assert.DoesNotContain(plain.Result, u => u.code == "K5V2" || u.code == "WpSysAdmin");
        Assert.Equal(plain.Result.Length, plain.Count);

        // Both switches are needed to see everything. The next assertion shows that ShowDisabled
        // alone still hides WpSysAdmin.
        var every = await api.PagedGetUsers(Tenant, Grid(prms: new() { ["ShowDisabled"] = 1, ["ShowSystem"] = 1 }));
        Assert.Contains(every.Result, u => u.code == "K5V2");
        Assert.Contains(every.Result, u => u.code == "WpSysAdmin");
        Assert.DoesNotContain((await api.PagedGetUsers(Tenant, Grid(prms: Show("ShowDisabled")))).Result, u => u.code == "WpSysAdmin");

        // K5V1 and K5V2 both match once disabled users are shown. Descending order puts K5V2
        // first, and take 1 keeps only it, while Count still reports 2.
        var page = await api.PagedGetUsers(Tenant, Grid("code", "K5V", take: 1, sort: "code", dir: "descending", prms: Show("ShowDisabled")));
        Assert.Equal((2, "K5V2"), (page.Count, page.Result.Single().code));
    }

    // ---------- Catalogs ----------

    [Fact]
    public async Task Icds_are_added_listed_paged_and_duplicates_refused()
    {
        // Rows are added out of order, so the sorted page below proves the sort rather than the
        // insert order.
        foreach (var (c, d) in new[] { ("K5.1", "Gamma"), ("K5.3", "Alpha"), ("K5.2", "Beta") })
            Assert.True((await api.AddIcd(Tenant, new IcdAddModel { Code = c, Description = d })).id > 0);
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => api.AddIcd(Tenant, new IcdAddModel { Code = "K5.1" }));

        Assert.Equal(3, (await api.GetIcds(Tenant)).Count(i => i.Code.StartsWith("K5.")));
        // Sorted by code, the three rows run K5.1, K5.2, K5.3. Take 2 keeps the first two, and
        // Count stays 3.
        var page = await api.PagedGetIcds(Tenant, Grid("code", "K5.", sort: "code", take: 2));
        Assert.Equal(3, page.Count);
        Assert.Equal(new[] { "K5.1", "K5.2" }, page.Result.Select(i => i.code));
        // lph is a substring of Alpha, so the description search finds only K5.3.
        Assert.Equal("K5.3", (await api.PagedGetIcds(Tenant, Grid("description", "lph"))).Result.Single().code);
    }

    [Fact]
    public async Task Medications_are_added_listed_paged_and_duplicates_refused()
    {
        // Medications are keyed by name. The second add of K5MedA is refused.
        foreach (var n in new[] { "K5MedC", "K5MedA", "K5MedB" })
            Assert.True((await api.AddMedication(Tenant, new Medication { Name = n })).Idx > 0);
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => api.AddMedication(Tenant, new Medication { Name = "K5MedA" }));

        Assert.Equal(3, (await api.GetMedications(Tenant)).Count(m => m.Name.StartsWith("K5Med")));
        // Descending by name gives K5MedC, K5MedB, K5MedA. Skip 1 and take 2 give K5MedB and
        // K5MedA.
        var page = await api.PagedGetMedications(Tenant, Grid("name", "K5Med", sort: "name", dir: "descending", take: 2, skip: 1));
        Assert.Equal(3, page.Count);
        Assert.Equal(new[] { "K5MedB", "K5MedA" }, page.Result.Select(m => m.Name));
    }

    [Fact]
    public async Task Tests_are_inserted_listed_and_paged_and_priorities_read()
    {
        foreach (var (c, o) in new[] { ("K5TC", 3), ("K5TA", 1), ("K5TB", 2) })
        {
            // Only K5TB is created invisible. The ts_order values 1, 2, 3 give the sort order A,
            // B, C.
            var t = new SysTest { ts_code = c, ts_name = "Test " + c, ts_visible = c != "K5TB", ts_order = o };
            // InsertTestAsync returns the new id and also writes it into ts_id on the object
            // passed in.
            var id = await api.InsertTestAsync(Tenant, t);
            Assert.Equal(t.ts_id, id);
        }
        Assert.Equal(3, (await api.GetSysTests(Tenant)).Count(t => t.ts_code.StartsWith("K5T")));

        // Ordered by ts_order, the first two are K5TA (order 1) and K5TB (order 2).
        var page = await api.PagedGetAllSystests(Tenant, Grid("ts_code", "K5T", sort: "ts_order", take: 2));
        Assert.Equal(3, page.Count);
        Assert.Equal(new[] { "K5TA", "K5TB" }, page.Result.Select(t => t.ts_code));
        // An exact match on ts_visible 0 picks out the invisible K5TB, and Single requires it to
        // be the only invisible test in the tenant.
        Assert.Equal("K5TB", (await api.PagedGetAllSystests(Tenant, Grid("ts_visible", "0", equal: true))).Result.Single().ts_code);

        // INSERT IGNORE lets the fixed R and S codes be inserted again on later runs without a
        // duplicate-key error.
        Exec("INSERT IGNORE INTO systest_priority (code, `desc`) VALUES ('R', 'Routine'), ('S', 'Stat')");
        Assert.Equal("Stat", (await api.GetTestPriorities(Tenant)).Single(p => p.code == "S").desc);
    }

    [Fact]
    public async Task Insurance_companies_are_added_and_listed()
    {
        // Insurance companies are keyed by CarrierCode, which is why the third add with K5I1 is
        // refused.
        var ic = await api.AddInsuranceCompany(Tenant, new InsuranceCompany { CarrierCode = "K5I1", Name = "Acme Health", City = "Town" });
        Assert.True(ic.Idx > 0);
        await api.AddInsuranceCompany(Tenant, new InsuranceCompany { CarrierCode = "K5I2", Name = "Blue" });
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => api.AddInsuranceCompany(Tenant, new InsuranceCompany { CarrierCode = "K5I1" }));
        Assert.Equal("Town", (await api.GetInsuranceCompanies(Tenant)).Single(i => i.CarrierCode == "K5I1").City);
    }

    // ---------- Lookups and settings ----------

    [Fact]
    public async Task Lookup_tables_are_read()
    {
        // Genders and height and weight units all live in the param table, told apart by
        // module_name sex, units_height and units_weight.
        Exec(@"INSERT INTO race (code, description) VALUES ('K5W', 'White'), ('K5B', 'Black');
INSERT INTO ethnicgroup (code, description) VALUES ('K5H', 'Hispanic'), ('K5N', 'Not hispanic');
INSERT INTO relationship (Code, Description) VALUES ('K5SELF', 'Self'), ('K5SPO', 'Spouse');
INSERT INTO homepage (name, url) VALUES ('K5Dash', '/dash'), ('K5Inbox', '/inbox');
INSERT INTO param (module_name, name, value) VALUES ('sex', 'K5M', 'Male'), ('sex', 'K5F', 'Female'),
 ('units_height', 'K5cm', 'Centimetres'), ('units_height', 'K5in', 'Inches'), ('units_weight', 'K5kg', 'Kilograms'), ('units_weight', 'K5lb', 'Pounds')");
        // The XLab ethnic groups sit in a separate database with e_code and e_desc columns.
        // GetXLabEthnicGroups takes no tenant argument.
        Exec("INSERT INTO ethnicgroup (e_code, e_desc) VALUES ('K51', 'Hispanic'), ('K52', 'Other')", db: XLabDb);

        Assert.Equal("Black", (await api.GetRaces(Tenant)).Single(r => r.code == "K5B").description);
        Assert.Equal("Hispanic", (await api.GetEthnicGroups(Tenant)).Single(e => e.code == "K5H").description);
        Assert.Equal("Other", (await api.GetXLabEthnicGroups()).Single(e => e.e_code == "K52").e_desc);
        Assert.Equal("Spouse", (await api.GetRelationships(Tenant)).Single(r => r.Code == "K5SPO").Description);
        Assert.Equal("/inbox", (await api.GetHomePages(Tenant)).Single(h => h.name == "K5Inbox").url);
        Assert.Equal("Female", (await api.GetGenders(Tenant)).Single(g => g.Code == "K5F").Value);
        Assert.Equal("Inches", (await api.GetHeightUnits(Tenant)).Single(u => u.Code == "K5in").Value);
        Assert.Equal("Pounds", (await api.GetWeightUnits(Tenant)).Single(w => w.Code == "K5lb").Value);
    }

    [Fact]
    public async Task The_nav_strip_for_a_user_holds_the_items_whose_permission_bits_it_has()
    {
        // Permissions are bit masks checked against the user's ACL. With ACL 5, NavA (5), NavB (1)
        // and NavD (4) share a bit, while NavC (2) does not.
        Exec(@"INSERT INTO navstrip (Name, Url, Parent, `Order`, Permission) VALUES
('NavB', '/b', 0, 2, 1), ('NavA', '/a', 0, 1, 5), ('NavC', '/c', 0, 3, 2), ('NavD', '/d', 1, 0, 4)");
        // The cast sets ACL bits 1 and 4 directly. The second user gets ACL 0 and shares no bit
        // with any item.
        var u = await AddUser("K5N1", acl: (WebPortalUser.eACL)5);
        var none = await AddUser("K5N2");

        Assert.Equal(4, (await api.GetNavStripItems(Tenant)).Count(n => n.Name.StartsWith("Nav")));
        var mine = (await api.GetNavStripFor(Tenant, u.id.ToString())).Where(n => n.Name.StartsWith("Nav"));
        // The expected order NavA, NavB, NavD matches sorting by Parent and then Order.
        Assert.Equal(new[] { "NavA", "NavB", "NavD" }, mine.Select(n => n.Name));
        Assert.Empty(await api.GetNavStripFor(Tenant, none.id.ToString()));
    }

    [Fact]
    public async Task Field_metadata_is_read_all_or_by_section()
    {
        // The required column holds 1 or 0 and is read back as a bool.
        Exec(@"INSERT INTO requiredfields (fdto, field, required) VALUES
('fmPatient', 'lastName', 1), ('fmPatient', 'ssn', 0), ('fmVisit', 'room', 1)");
        var p = await api.GetFieldMetadataFor(Tenant, "fmPatient");
        // OrderBy makes the comparison independent of the order the rows are returned in.
        Assert.Equal(new[] { ("lastName", true), ("ssn", false) }, p.Select(f => (f.field, f.required)).OrderBy(f => f.field));
        Assert.Empty(await api.GetFieldMetadataFor(Tenant, "fmNone"));
        Assert.Equal(3, (await api.GetAllFieldMetadata(Tenant)).Count(f => f.fdto.StartsWith("fm")));
    }

    [Fact]
    public async Task Settings_are_read_all_by_module_or_one_with_a_default_when_missing()
    {
        // Row b holds an empty string and row c holds NULL. GetSettingValue treats these two cases
        // differently below.
        Exec(@"INSERT INTO param (module_name, name, value) VALUES
('stMod', 'a', 'one'), ('stMod', 'b', ''), ('stMod', 'c', NULL), ('stOther', 'a', 'two')");
        Assert.Equal(4, (await api.GetAllSettings(Tenant)).Count(s => s.module.StartsWith("st")));
        Assert.Equal(new[] { "a", "b", "c" }, (await api.GetSettingsByModule(Tenant, "stMod")).Select(s => s.name).OrderBy(n => n));
        Assert.Empty(await api.GetSettingsByModule(Tenant, "stNone"));
        Assert.Equal("two", (await api.GetSetting(Tenant, "stOther", "a")).value);
        // Unlike GetSettingValue, GetSetting returns null for a missing name instead of a default.
        Assert.Null(await api.GetSetting(Tenant, "stMod", "zz"));

        Assert.Equal("one", await api.GetSettingValue(Tenant, "stMod", "a", "dflt"));
        // An empty string counts as a present value and is returned as is. A NULL value or a
        // missing row falls back to the default.
        Assert.Equal("", await api.GetSettingValue(Tenant, "stMod", "b", "dflt"));
        Assert.Equal("dflt", await api.GetSettingValue(Tenant, "stMod", "c", "dflt"));
        Assert.Equal("dflt", await api.GetSettingValue(Tenant, "stMod", "zz", "dflt"));
    }

    // ---------- LORVOLIX link ----------

    [Fact]
    public async Task The_lorvolix_base_url_comes_from_the_xdataserver_row()
    {
        // Removing the row first gives a known starting point. With no row, the base URL is an
        // empty string, not null.
        Exec("DELETE FROM xdataserver WHERE xds_name = 'LORVOLIX-API'", db: XLabDb);
        Assert.Equal("", await api.GetLorvolixBaseUrl());
        Exec("INSERT INTO xdataserver (xds_name, xds_ip, xds_port) VALUES ('LORVOLIX-API', '127.0.0.1', 8443), ('OTHER', 'h', 1)", db: XLabDb);
        try { Assert.Equal("https://127.0.0.1:8443/api/lorvolix/", await api.GetLorvolixBaseUrl()); }
        finally { Exec("DELETE FROM xdataserver WHERE xds_name IN ('LORVOLIX-API', 'OTHER')", db: XLabDb); }
    }

    [Fact]
    public async Task Each_generated_lorvolix_token_is_new_and_stored()
    {
        // Each call must produce a distinct token that decodes from Base64 to 32 bytes, and both
        // tokens must be stored in lorvolix_tokens.
        var t1 = await api.GenerateLorvolixAuthToken(Tenant);
        var t2 = await api.GenerateLorvolixAuthToken(Tenant);
        Assert.NotEqual(t1, t2);
        Assert.Equal(32, Convert.FromBase64String(t1).Length);
        Assert.Equal(2, Q<int>("SELECT COUNT(*) FROM lorvolix_tokens WHERE token IN (@t1, @t2)", new { t1, t2 }));
    }

    /// <summary>
    /// Carries the tenant as client_id. It is the identity the LORVOLIX clients in these tests act
    /// for.
    /// </summary>
    static readonly ClaimsPrincipal User = new(new ClaimsIdentity(new[] { new Claim("client_id", Tenant) }));

    /// <summary>
    /// Binding to port 0 makes the OS assign a free port. Stopping the listener releases it, so
    /// nothing is listening when the tests connect, and the connection is refused.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Lorvolix_is_told_each_notification_with_a_new_token()
    {
        var lorvolix = fx.Lorvolix(User);
        // The counts taken before the calls let the assertions look only at what these five calls
        // add.
        var (told, tokens) = ((await Told()).Count, Q<int>("SELECT COUNT(*) FROM lorvolix_tokens"));
        await lorvolix.NotifyAboutNewPatient(new { patientId = 1 });
        await lorvolix.NotifyAboutModifyPatient(new { patientId = 2 });
        await lorvolix.CancelOrder(new { orderId = 3 });
        await lorvolix.NotifyAboutNewInsuranceCompany("{\"code\":\"IC\"}");
        // SendAPQuery sends the sample id as sampleId, posting {"sampleId":"S4"} to
        // sample/apquery.
        await lorvolix.SendAPQuery("S4", default);
        Assert.Equal(new[] { ("patients/create", "{\"patientId\":1}"), ("patients/update", "{\"patientId\":2}"), ("patients/order/cancel", "{\"orderId\":3}"),
            ("insurance/create", "{\"code\":\"IC\"}"), ("sample/apquery", "{\"sampleId\":\"S4\"}") }, await Told(told));
        // Five calls add five tokens, one per request.
        Assert.Equal(tokens + 5, Q<int>("SELECT COUNT(*) FROM lorvolix_tokens"));
    }

    [Fact]
    public async Task Lorvolix_lists_and_labels_the_containers_it_was_given()
    {
        var lorvolix = fx.Lorvolix(User);
        // A random suffix keeps the sample number unique, so containers stored by other runs don't
        // mix in.
        var rn = "LC" + Guid.NewGuid().ToString("N")[..8];
        await lorvolix.UpdateContainers<UpdateContainer>(new UpdateContainer { sample_rn = rn, containers = {
            new() { collected_by = "7", tests = { new() { test_code = "GLU", auto_receive = true }, new() { test_code = "NA" } } },
            new() { tests = { new() { test_code = "CHOL" } } } } });
        var got = await lorvolix.ListContainers<UpdateContainer>(new { sample_rn = rn });
        Assert.Equal(rn, got.sample_rn);
        // Each container becomes collected_by:codes, with + for auto_receive. A null collected_by
        // concatenates as empty, which gives :CHOL- for the second container.
        Assert.Equal(new[] { "7:GLU+,NA-", ":CHOL-" },
            got.containers.Select(c => c.collected_by + ":" + string.Join(",", c.tests.Select(t => t.test_code + (t.auto_receive ? "+" : "-")))));
        // The sample was given two containers, and two labels are expected back.
        Assert.Equal(2, (await lorvolix.GetLabelsForSample<Newtonsoft.Json.Linq.JArray>(new { sample_rn = rn })).Count);

        // A refusal (here a request without sample_rn) is an exception naming the endpoint.
        var ex = await Assert.ThrowsAsync<Exception>(() => lorvolix.GetLabelsForSample<object>(new { }));
        // The message names only the endpoint path that was called.
        Assert.Equal("Error calling LORVOLIX: sample/labels/list", ex.Message);
    }

    [Fact]
    public async Task A_refused_lorvolix_connection_raises_a_problem_details_exception()
    {
        // The base address points at a free port with no listener, so the request fails at
        // connection time.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{FreePort()}/api/lorvolix/") };
        var lorvolix = new LorvolixHttpClient(api, http, User);
        var tokens = Q<int>("SELECT COUNT(*) FROM lorvolix_tokens");

        // The connection failure comes back as an ApiProblemDetailsException with status 500 and
        // fixed title and detail, not as a raw network error.
        var ex = await Assert.ThrowsAsync<ApiProblemDetailsException>(() => lorvolix.NotifyAboutNewPatient(new { mrn = "1" }));
        Assert.Equal(("Unable to communicate with LORVOLIX", 500, "Network Error"), (ex.Details.Detail, ex.Details.Status, ex.Details.Title));
        // The token count still rises by one, so a token is generated and stored before the failed
        // request is sent.
        Assert.Equal(tokens + 1, Q<int>("SELECT COUNT(*) FROM lorvolix_tokens"));
    }

    // ---------- Web Portal Client ----------

    [Fact]
    public async Task The_web_portal_client_answers_its_version_and_posts()
    {
        // A reachable peer answers with its port number and a version string.
        var on = await api.IsServerOnLine(Peers);
        Assert.True(on.Success);
        Assert.StartsWith($"Port# {new Uri(Peers).Port}, Version: ", on.Message);
        // The peer accepts the refresh only when patientId is present. Without it, Success is
        // false and Message is null.
        var r = await api.PostMessage(Peers, "patient/refresh", new { command = 1, patientId = "p1" });
        Assert.Equal((true, "Patient p1 refreshed"), (r.Success, r.Message));
        r = await api.PostMessage(Peers, "patient/refresh", new { command = 1 });
        Assert.Equal((false, (string)null), (r.Success, r.Message));

        // The unreachable address comes from FreePort. Both calls report failure in the result
        // rather than throwing, with a message that starts with a fixed prefix.
        var none = $"http://127.0.0.1:{FreePort()}/";
        on = await api.IsServerOnLine(none, 2);
        Assert.False(on.Success);
        Assert.StartsWith($"Failed to connect to {none}. Exception: ", on.Message);
        r = await api.PostMessage(none, "patient/refresh", new { command = 1, patientId = "p1" }, 2);
        Assert.False(r.Success);
        Assert.StartsWith("Failed to connect to the Web Poral Client. Exception: ", r.Message);
    }
}
