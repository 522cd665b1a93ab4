/*
 * Integration tests that run the portal API's LIS interop against two MySQL databases: a LIS
 * database that is truncated and reseeded, and the tenant database with every row coded X7
 * removed. The constructor runs both scripts before each test, so every test starts from the same
 * LIS tree: two patients and two samples with their orders, results, medications, ICDs and
 * outbound rows. Most tests read that tree, map it into tenant objects, save it, and then query
 * tenant tables directly to check stored values. The rest cover lookups, the LIS sample delete and
 * the phone and zip sanitizers.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using WebPortal.Service.Extensions;
using WebPortal.Types;
using xLab.Enums;
using Xunit;

// 008's LIS (xLab) interop: reads of the LIS database, its mapping into the tenant's records and
// catalogs, and the LIS sample delete. Each test starts from the LIS rows below and a tenant without
// any X7 patient or catalog entry.
[Collection("WebPortal")]
public class WebPortalXLabTests
{
    /// <summary>
    /// LIS seed. Sample 1 (X7A1) owns orders 1 and 2, and sample 2 owns orders 3 and 4, so
    /// per-sample reads and deletes can be told apart. Sample 1's last three values point at user
    /// 1, user 2 and physician 2, which the read test expects as collector, orderer and ordering
    /// doctor. Patient X7M2 is mostly NULL and has zip 'N/A'. ethnicgroup is not truncated, so its
    /// row uses INSERT IGNORE and can be rerun without a duplicate-key error.
    /// </summary>
    const string Lis = @"
TRUNCATE patient; TRUNCATE racestatic; TRUNCATE visit; TRUNCATE billingtype; TRUNCATE visitins; TRUNCATE insurance;
TRUNCATE samples; TRUNCATE users; TRUNCATE physicians; TRUNCATE medication; TRUNCATE sampledrug; TRUNCATE results;
TRUNCATE containerstatic; TRUNCATE teststatic; TRUNCATE xoets; TRUNCATE orders; TRUNCATE icd; TRUNCATE xordtoicd;
TRUNCATE ooutlist; TRUNCATE soutlist;
INSERT IGNORE INTO ethnicgroup VALUES (7001,'H7','Hispanic');
INSERT INTO racestatic VALUES (7001,'W7');
INSERT INTO physicians VALUES (1,'X7DR1','X7U1','House','Greg','M','pw1'),(2,'X7DR2','X7U2','Wilson','James',NULL,NULL);
INSERT INTO users VALUES (1,'X7COL','Ann','Collins','x7ann','pa'),(2,'X7ORD','Bob','Orders','x7bob','pb');
INSERT INTO patient (pt_mrn,pt_ssn,pt_dob,pt_sex,pt_lname,pt_fname,pt_mi,pt_race,pt_ethnicgroup,pt_addr1,pt_city,pt_city2,pt_state,
  pt_zip,pt_country,pt_hphone,pt_wphone,pt_cell,pt_email,pt_primaryphysician) VALUES
  ('X7M1','123-45-6789','1980-02-03','F','Doe','Jane','Q',7001,7001,'1 Main St','Honolulu','Oahu','HI','96815-1234','US',
   '(808) 555-0123','555-0123','1-808-555-0199','jane@x.test',1),
  ('X7M2',NULL,'1990-01-01','M','Roe','Rick',NULL,NULL,NULL,NULL,NULL,NULL,NULL,'N/A',NULL,NULL,NULL,NULL,NULL,NULL);
INSERT INTO billingtype VALUES (1,'X7CL','Client'),(2,'X7IN','Insurance');
INSERT INTO visit VALUES ('X7V1','2024-05-01 08:00',2,72.5,'in',180,'lb','12','W3'),('X7V2','2024-06-01',1,NULL,NULL,NULL,NULL,NULL,NULL);
INSERT INTO insurance VALUES (1,'X7AET','Aetna','1 Ins Way',NULL,'Hartford','CT','06156','8005550100',NULL,'Ann'),
  (2,'X7HMSA','HMSA','818 Keeaumoku',NULL,'Honolulu','HI','96814',NULL,NULL,NULL),(3,'X7KAI','Kaiser',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL);
INSERT INTO visitins VALUES ('X7V1','Doe','John',NULL,'1 Main St',NULL,'Honolulu','HI','96815',7002,0,
  1,'G1','P1','POL1','Jane','Doe',NULL,7001,2,'G2','P2','POL2','John','Doe',NULL,7002);
INSERT INTO medication VALUES (1,'X7Aspirin'),(2,'X7Warfarin');
INSERT INTO containerstatic VALUES (1,'SST','Gold top'),(2,'LAV','Lavender top');
INSERT INTO teststatic VALUES (1,'X7GLU','Glucose','Fasting 8h',1),(2,'X7CBC','Blood count',NULL,2),(3,'X7LIP','Lipids',NULL,1);
INSERT INTO xoets VALUES (1,'X7GLU',1,0,3),(1,'X7CBC',0,1,4),(1,'X7LIP',0,0,5);
INSERT INTO samples VALUES (1,'X7A1','PL1','FL1',1,'P','2024-05-01 09:00','2024-05-01 08:30','2024-05-01 10:00',1,2,2),
  (2,'X7A2',NULL,NULL,0,'P',NULL,NULL,NULL,NULL,NULL,NULL);
INSERT INTO sampledrug (sd_sid,sd_mid,sd_hrs) VALUES (1,1,24),(1,2,48),(2,1,1);
INSERT INTO results (r_sid,r_status) VALUES (1,'P'),(1,'C'),(2,'V'),(2,'P');
INSERT INTO orders VALUES (1,1,1,'P','2024-05-01 09:00'),(2,1,2,'P','2024-05-01 09:05'),(3,2,1,'V',NULL),(4,2,2,'P',NULL);
INSERT INTO icd VALUES ('X7E11','Diabetes'),('X7R73','Hyperglycemia'),('X7Z00','Exam');
INSERT INTO xordtoicd VALUES (1,'X7E11'),(1,'X7R73'),(2,'X7Z00'),(3,'X7Z00');
INSERT INTO ooutlist (oo_oid) VALUES (1),(2),(3),(4);
INSERT INTO soutlist (so_sid) VALUES (1),(2);";

    /// <summary>
    /// Tenant reset deletes only X7-coded rows, leaving the tenant's other data in place. race and
    /// relationship use INSERT IGNORE because they are the lookup rows the mapping resolves: race
    /// 7001 to W7, and relationships 7001 and 7002 to SELF and SPOUSE.
    /// </summary>
    const string Tenant = @"
DELETE FROM patient WHERE patient_mrn LIKE 'X7%'; DELETE FROM visit WHERE patient_mrn LIKE 'X7%';
DELETE FROM sample WHERE patient_mrn LIKE 'X7%'; DELETE FROM physicians WHERE physician_code LIKE 'X7%';
DELETE FROM `user` WHERE user_code LIKE 'X7%'; DELETE FROM billingtype WHERE code LIKE 'X7%';
DELETE FROM insurance WHERE carriercode LIKE 'X7%'; DELETE FROM systests WHERE ts_code LIKE 'X7%';
DELETE FROM icd WHERE code LIKE 'X7%'; DELETE FROM medications WHERE name LIKE 'X7%';
INSERT IGNORE INTO race VALUES (7001,'W7','White');
INSERT IGNORE INTO relationship VALUES (7001,'SELF','Self'),(7002,'SPOUSE','Spouse');";

    /// <summary>
    /// The tenant id serves both as clientId in request objects and as the tenant argument of the
    /// save and read calls.
    /// </summary>
    const string T = WebPortalFixture.Tenant;
    /// <summary>
    /// Key1 addresses the LIS tree: patient X7M1, visit X7V1, sample id 1 with accession X7A1. The
    /// unknown-MRN test changes only PatientMrn.
    /// </summary>
    static readonly JObject Key1 = JObject.FromObject(new { PatientMrn = "X7M1", VisitId = "X7V1", Sid = 1, Accno = "X7A1" });
    static readonly JObject Client = JObject.FromObject(new { clientId = T });
    readonly WebPortalFixture f;

    public WebPortalXLabTests(WebPortalFixture f_)
    {
        // xUnit builds a new instance for every test, so both reset scripts run before each test.
        f = f_;
        using (var cn = Lab()) cn.Execute(Lis);
        using (var cn = Ten()) cn.Execute(Tenant);
    }

    static MySqlConnection Lab() => WebPortalFixture.Open(WebPortalFixture.XLabDb);
    static MySqlConnection Ten() => WebPortalFixture.Open(WebPortalFixture.TenantDb);

    // New tenant patient from the LIS patient X7M1, saved as the portal saves it.
    async Task<MasterPatientObject> CreateAndStore()
    {
        // Reads the LIS tree for Key1 and maps it into a new tenant MasterPatientObject. The
        // mapping itself adds missing billing types, insurers, physicians, users, tests, ICDs and
        // medications to the tenant catalogs.
        var mpo = await f.Api.xLab_CreateNewWpPatient(Client, await f.Api.xLab_ReadMasterPatient(Key1));
        // Giving the identity a non-null authentication type ("test") makes it count as
        // authenticated; its only claim is client_id.
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("client_id", T) }, "test"));
        // SaveChanges returns the errors it met, so an empty result means the whole tree was
        // stored.
        Assert.Empty(await f.Api.SaveChanges(T, mpo, f.Lorvolix(user)));
        return mpo;
    }

    // Whether a stored "iterations.salt.hash" is the PBKDF2 hash of password_.
    static bool Verifies(string stored_, string password_)
    {
        // The stored format is iterations, base64 salt and base64 hash, joined by dots.
        // "10000.c2FsdA==.xyz" splits into three parts, and p[0] parses as 10000. A value without
        // three parts throws instead of returning false.
        var p = stored_.Split('.');
        // SHA-256 with a 32-byte output; all three parameters must match those used when storing,
        // or the base64 comparison fails.
        var hash = Rfc2898DeriveBytes.Pbkdf2(password_, Convert.FromBase64String(p[1]), int.Parse(p[0]), HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(hash) == p[2];
    }

    [Fact]
    public async Task ReadMasterPatient_ReadsTheWholeTreeMarkedExisting()
    {
        var p = await f.Api.xLab_ReadMasterPatient(Key1);
        var v = p.visit; var s = v.sample;
        // Comparing tuples checks several fields in one assertion, and a failure prints the whole
        // tuple.
        Assert.Equal(("Doe", "W7", eStatus.Existing, eStatus.Existing), (p.pt_lname, p.sr_code, p.status, v.Status));
        Assert.Equal(("X7IN", "Insurance", 72.5m), (v.bt_code, v.bt_desc, v.v_height));
        Assert.Equal(("X7AET", "X7HMSA", eStatus.Existing), (v.VisitInsurance.primarycarrier, v.VisitInsurance.secondarycarrier, v.VisitInsurance.Status));
        Assert.Equal(("X7COL", "X7ORD", "X7DR2", eStatus.Existing), (s.collectedBy, s.orderedby, s.doc_code, s.Status));
        // Only sample 1's drug rows appear. Sample 2's single row (hours 1) is excluded, and the
        // order is insert order.
        Assert.Equal(new[] { "X7Aspirin:24", "X7Warfarin:48" }, s.medications.Select(m => m.pmed_name + ":" + m.sd_hrs));
        // Sample 1 has results P and C. Sample 2's V and P are not part of this sample.
        Assert.Equal(new[] { "P:Existing", "C:Existing" }, s.SampleResults.Select(r => r.r_status + ":" + r.Status));
        // Only this sample's orders, with their tests, containers and ICDs; outbound rows of its orders.
        Assert.Equal(new[] { "X7GLU/SST/X7E11,X7R73", "X7CBC/LAV/X7Z00" },
            s.orders.Select(o => $"{o.ts_code}/{o.cs_name}/{string.Join(",", o.Icds.Select(i => i.x_icd))}"));
        Assert.All(s.orders.SelectMany(o => o.Icds), i => Assert.Equal(eStatus.Existing, i.Status));
        // Outbound rows 3 and 4 belong to sample 2's orders, so only 1 and 2 are attached here.
        Assert.Equal(new[] { 1, 2 }, s.Ooutlist.Select(x => x.oo_oid));
    }

    [Fact]
    public async Task UnknownMrnOrAccession_GiveEmptyDtosThatAreNotValid()
    {
        // Only the MRN is unknown; visit and sample keys still match LIS rows, yet nothing below
        // the patient is returned.
        var p = await f.Api.xLab_ReadMasterPatient(JObject.FromObject(new { PatientMrn = "NONE", VisitId = "X7V1", Sid = 1, Accno = "X7A1" }));
        Assert.Equal((null, null, eStatus.None), (p.pt_mrn, p.visit, p.status));
        var s = await f.Api.xLab_ReadSample("NONE");
        Assert.NotEqual(eStatus.VALID, s.Status);
        // Deleting an unknown accession still returns true. The count below shows it cancelled
        // none of the four orders.
        Assert.True(await f.Api.xLab_DeleteSample("NONE"));
        Assert.Equal(4, WebPortalFixture.Q<int>("SELECT COUNT(*) FROM orders WHERE o_status <> 'D'", db: WebPortalFixture.XLabDb));
    }

    [Fact]
    public async Task CreateNewWpPatient_MapsTheLisPatientAndSaveChangesStoresIt()
    {
        // The LIS collector's code carries the tenant id as a prefix, which the mapping strips.
        using (var cn = Lab()) cn.Execute("UPDATE users SET ucode = 'acmeX7COL' WHERE UID = 1");
        // The returned object is not used; the checks below read the tenant tables directly.
        var mpo = await CreateAndStore();
        using var db = Ten();
        int Id(string sql) => db.QueryFirst<int>(sql);
        var pt = db.QueryFirst("SELECT * FROM patient WHERE patient_mrn = 'X7M1'");
        // Race W7 and ethnicity H7 come from the LIS static rows with id 7001. The ZIP+4 form is
        // kept whole.
        Assert.Equal(("Doe", "W7", "H7", "96815-1234"), ((string)pt.patient_lname, (string)pt.patient_race, (string)pt.patient_ethnicity, (string)pt.zip));
        // "(808) 555-0123" is reduced to ten digits. "555-0123" (7 digits) and "1-808-555-0199"
        // (11 digits) both become null. pt_city2 becomes island.
        Assert.Equal(("8085550123", null, null, "Oahu"), ((string)pt.homephone, (string)pt.workphone, (string)pt.cellphone, (string)pt.island));
        // Physicians (primary and ordering) become physicians and users; LIS users become users, names the right way round.
        Assert.Equal(new[] { "X7DR1:Greg House", "X7DR2:James Wilson" },
            db.Query<string>("SELECT CONCAT(physician_code,':',physician_fname,' ',physician_lname) FROM physicians WHERE physician_code LIKE 'X7%' ORDER BY 1"));
        // Four users: both LIS users plus both physicians. The LIS columns come in as last/first
        // and are stored as first/last.
        Assert.Equal(new[] { "X7COL:Ann Collins", "X7DR1:Greg House", "X7DR2:James Wilson", "X7ORD:Bob Orders" },
            db.Query<string>("SELECT CONCAT(user_code,':',user_fname,' ',user_lname) FROM `user` WHERE user_code LIKE 'X7%' ORDER BY 1"));
        // Their passwords are stored hashed once; a physician without one gets a random one, not one made from the code.
        Assert.All(new[] { ("X7COL", "pa"), ("X7ORD", "pb"), ("X7DR1", "pw1") }, u =>
            Assert.True(Verifies(db.QueryFirst<string>("SELECT password FROM `user` WHERE user_code = @code", new { code = u.Item1 }), u.Item2), u.Item1));
        // X7DR2 has a NULL LIS password, so it must not get a hash of a value built from its code.
        Assert.False(Verifies(db.QueryFirst<string>("SELECT password FROM `user` WHERE user_code = 'X7DR2'"), "#X7DR2#"));
        var v = db.QueryFirst("SELECT * FROM visit WHERE visitid = 'X7V1'");
        // The LIS height 72.5 is stored as the string "72.5". Weight 180 and room 12 are stored
        // the same way.
        Assert.Equal(((int)pt.patient_id, "72.5", "180", "12"), ((int)v.patientid, (string)v.height, (string)v.weight, (string)v.room));
        // The visit's billingcode is the idx of the tenant row added for LIS billing type 2
        // (X7IN).
        Assert.Equal(Id("SELECT idx FROM billingtype WHERE code = 'X7IN' AND `desc` = 'Insurance'"), (int)v.billingcode);
        var vi = db.QueryFirst("SELECT * FROM visitinsurance WHERE visit = @idx", new { v.idx });
        Assert.Equal((Id("SELECT idx FROM insurance WHERE carriercode = 'X7AET'"), Id("SELECT idx FROM insurance WHERE carriercode = 'X7HMSA'")),
            ((int)vi.pinsid, (int)vi.sinsid));
        // The visitins relationship ids map through the tenant relationship rows: 7001 gives SELF
        // for the primary, and 7002 gives SPOUSE for the secondary and for grelationship.
        Assert.Equal(("SELF", "SPOUSE", "SPOUSE"), ((string)vi.prelationship, (string)vi.srelationship, (string)vi.grelationship));
        var s = db.QueryFirst("SELECT * FROM sample WHERE sample_id = 'X7A1'");
        // Both the visit link and the ordering provider are tenant ids, not LIS codes.
        Assert.Equal(((int)v.idx, Id("SELECT physician_id FROM physicians WHERE physician_code = 'X7DR2'")), ((int)s.visit_id, (int)s.ordering_provider));
        Assert.Equal((Id("SELECT user_id FROM `user` WHERE user_code = 'X7ORD'"), Id("SELECT user_id FROM `user` WHERE user_code = 'X7COL'")),
            ((int)s.orderedby, (int)s.collectedby));
        // Both of sample 1's orders carry the sample's collector id as collector_identifier.
        Assert.Equal(new[] { (int)s.collectedby, (int)s.collectedby },
            db.Query<int>("SELECT collector_identifier FROM orders WHERE sample_sid = @sid", new { s.sid }));
        // Only the two drug rows of LIS sample 1 are stored, with their hours.
        Assert.Equal(new[] { "X7Aspirin:24", "X7Warfarin:48" },
            db.Query<string>("SELECT CONCAT(m.name,':',sm.hrs) FROM sample_meds sm JOIN medications m ON m.idx = sm.med_idx WHERE sm.sid = @sid ORDER BY 1", new { s.sid }));
        // Tests and ICDs were added to the tenant's catalogs from the LIS (container, xoets settings).
        Assert.Equal(new[] { "X7CBC:LAV:0:1:4:X7Z00", "X7GLU:SST:1:0:3:X7E11,X7R73" }, db.Query<string>(@"
SELECT CONCAT(t.ts_code,':',t.ts_container,':',t.ts_supports_priority,':',t.ts_requires_approval,':',t.ts_order,':',GROUP_CONCAT(i.code ORDER BY i.code))
FROM orders o JOIN systests t ON t.ts_id = o.test JOIN order_icd oi ON oi.oid = o.order_id JOIN icd i ON i.idx = oi.icd_idx
WHERE o.sample_sid = @sid GROUP BY o.order_id ORDER BY 1", new { s.sid }));
    }

    [Fact]
    public async Task CreateNewWpPatient_AddsMissingCatalogEntriesOnlyOnce()
    {
        // No X7IN billing type in the tenant: added with the LIS description; present: reused.
        var first = await f.Api.xLab_CreateNewWpPatient(Client, await f.Api.xLab_ReadMasterPatient(Key1));
        // The first result was never saved, so any reuse comes from catalog rows the first mapping
        // already inserted.
        var again = await f.Api.xLab_CreateNewWpPatient(Client, await f.Api.xLab_ReadMasterPatient(Key1));
        Assert.Equal(first.Patient.Visits[0].BillingCode, again.Patient.Visits[0].BillingCode);
        Assert.Equal(first.Patient.Visits[0].VisitInsurance.sinsid, again.Patient.Visits[0].VisitInsurance.sinsid);
        using var db = Ten();
        Assert.Equal("Insurance", db.QueryFirst<string>("SELECT `desc` FROM billingtype WHERE code = 'X7IN'"));
        // Expected counts: 1 billing type, 2 insurers (the unreferenced X7KAI is not added), 2
        // physicians, 4 users, 2 tests (X7LIP is not ordered), 3 ICDs and 2 medications. Twice-run
        // mapping must not raise any of them.
        Assert.Equal("1,2,2,4,2,3,2", db.QueryFirst<string>(@"SELECT CONCAT_WS(',',
(SELECT COUNT(*) FROM billingtype WHERE code LIKE 'X7%'), (SELECT COUNT(*) FROM insurance WHERE carriercode LIKE 'X7%'),
(SELECT COUNT(*) FROM physicians WHERE physician_code LIKE 'X7%'), (SELECT COUNT(*) FROM `user` WHERE user_code LIKE 'X7%'),
(SELECT COUNT(*) FROM systests WHERE ts_code LIKE 'X7%'), (SELECT COUNT(*) FROM icd WHERE code LIKE 'X7%'),
(SELECT COUNT(*) FROM medications WHERE name LIKE 'X7%'))"));
        // A LIS user under a new code whose login a portal user has is not added: no user is recorded (not -1).
        using (var cn = Lab()) cn.Execute("UPDATE users SET ucode = 'X7ORD2' WHERE UID = 2");
        // After the rename, the LIS user's login x7bob already belongs to the portal user X7ORD
        // added above, so the mapping does not add X7ORD2.
        var refused = (await f.Api.xLab_CreateNewWpPatient(Client, await f.Api.xLab_ReadMasterPatient(Key1))).Patient.Visits[0].Samples[0];
        Assert.Null(refused.Orderedby);
        // The refused user leaves requestor_identifier null on every order too, not just on the
        // sample.
        Assert.All(refused.Orders, o => Assert.Null(o.requestor_identifier));
    }

    [Fact]
    public async Task UpdatewpPatientFromxLab_MarksChangesDirtyAndWhatLeftTheLisDelete()
    {
        var mpo = await CreateAndStore();
        var (p, v) = (mpo.Patient, mpo.Patient.Visits[0]);
        // The portal's own copy, read back by tenant ids, is what the LIS tree is compared
        // against.
        var portal = (await f.Api.xLab_ReadMasterPatient(T, p.Patient_id, v.Idx, v.Samples[0].Sid)).Data.MasterPatientObject;
        // The new X7LIP order's test has no xoets row: it is added with the default settings.
        using (var cn = Lab())
            cn.Execute(@"UPDATE patient SET pt_lname = 'Smith' WHERE pt_mrn = 'X7M1'; UPDATE visit SET v_room = '14' WHERE v_id = 'X7V1';
UPDATE orders SET o_status = 'D' WHERE o_id = 2; DELETE FROM sampledrug WHERE sd_sid = 1 AND sd_mid = 2;
INSERT INTO orders VALUES (5,1,3,'P',NULL); DELETE FROM xoets WHERE xoe_tscode = 'X7LIP';");
        // The update compares the fresh LIS tree with the portal copy and marks each record New,
        // Dirty, Existing or Delete.
        var up = await f.Api.xLab_UpdatewpPatientFromxLab(Client, await f.Api.xLab_ReadMasterPatient(Key1), portal);
        var s = up.Patient.Visits[0].Samples[0];
        Assert.Equal(("Smith", "Dirty", "Dirty", "Dirty"), (up.Patient.Patient_lname, up.Patient.recordstatus, up.Patient.Visits[0].recordstatus, s.recordstatus));
        // Existing orders keep their place and the new order comes last. Order 2's LIS status D
        // turns X7CBC into Delete, and X7GLU is Dirty.
        Assert.Equal(new[] { "X7GLU:Dirty", "X7CBC:Delete", "X7LIP:New" }, s.Orders.Select(o => o.TestCode + ":" + o.recordstatus));
        // The medication row removed from the LIS becomes Delete; the unchanged one stays
        // Existing.
        Assert.Equal(new[] { "X7Aspirin:Existing", "X7Warfarin:Delete" }, s.Medications.Select(m => m.name + ":" + m.recordstatus));
        // An empty Data.Values means the update stored without errors.
        Assert.Empty((await f.Api.InsertOrUpdatePatient(T, up)).Data.Values);
        using var db = Ten();
        Assert.Equal(("Smith", "14"), db.QueryFirst<(string, string)>(
            "SELECT p.patient_lname, v.room FROM patient p JOIN visit v ON v.patientid = p.patient_id WHERE p.patient_mrn = 'X7M1'"));
        // The X7CBC order marked Delete is gone from the tenant, and the new X7LIP order is stored
        // after X7GLU.
        Assert.Equal(new[] { "X7GLU", "X7LIP" }, db.Query<string>(
            "SELECT t.ts_code FROM orders o JOIN systests t ON t.ts_id = o.test WHERE o.sample_sid = @Sid ORDER BY o.order_id", new { s.Sid }));
        Assert.Equal(new[] { "X7Aspirin" }, db.Query<string>(
            "SELECT m.name FROM sample_meds sm JOIN medications m ON m.idx = sm.med_idx WHERE sm.sid = @Sid", new { s.Sid }));
        // A portal patient whose visits, or whose visit's samples, come as null gets them from the LIS.
        foreach (var bare in new[] { new Patient { Visits = null }, new Patient { Visits = { new Visit { Samples = null } } } })
            Assert.Equal("X7A1", (await f.Api.xLab_UpdatewpPatientFromxLab(Client, await f.Api.xLab_ReadMasterPatient(Key1),
                new MasterPatientObject { Patient = bare })).Patient.Visits.Single().Samples.Single().Sample_id);
    }

    [Fact]
    public async Task Lookups_ReadTheLisAndTenantRows()
    {
        // Looked up by LIS insurer id 1.
        Assert.Equal("Aetna", (await f.Api.xLab_InsuranceCompany(1)).Single().ins_name);
        Assert.Equal("X7HMSA", (await f.Api.xLab_ReadInsuranceCompany("X7HMSA")).ins_carriercode);
        // An unknown carrier code gives null rather than an empty DTO.
        Assert.Null(await f.Api.xLab_ReadInsuranceCompany("NONE"));
        Assert.Equal(("X7DR1", "House", "pw1"), (await f.Api.xLab_PhysicianAsync(1)).Select(d => (d.doc_code, d.doc_lname, d.doc_password)).Single());
        Assert.Equal(("X7ORD", "Bob", "x7bob"), (await f.Api.xLab_UserAsync(2)).Select(u => (u.ucode, u.UFname, u.ULogin)).Single());
        Assert.Equal(("X7GLU", "Fasting 8h", "SST"), (await f.Api.xLab_TestAsync(1)).Select(t => (t.ts_code, t.ts_note, t.ts_container)).Single());
        // xoets row (1,'X7GLU',1,0,3) reads as priority allowed, no approval needed, order 3.
        Assert.Equal((true, false, 3), (await f.Api.xLab_XoeAsync(1, "X7GLU")).Select(x => (x.xoe_allowpriority, x.xoe_requires_approval, x.xoe_order)).Single());
        // No xoets row has 2 as its first value, so the result is empty.
        Assert.Empty(await f.Api.xLab_XoeAsync(2, "X7GLU"));
        var s = await f.Api.xLab_ReadSample("X7A2");
        // A known accession reads as VALID, unlike the unknown one in the earlier test.
        Assert.Equal((2, eStatus.VALID), (s.s_id, s.Status));
        // The tenant's copy of an insurer by its idx; an unknown idx gives null.
        var added = await f.Api.AddInsuranceCompany(T, (await f.Api.xLab_ReadInsuranceCompany("X7KAI")).ToWebPortalType());
        var read = await f.Api.Wp2_ReadInsuranceCompany(JObject.FromObject(new { clientId = T, insuranceId = added.Idx }));
        Assert.Equal(("X7KAI", "Kaiser"), (read.CarrierCode, read.Name));
        Assert.Null(await f.Api.Wp2_ReadInsuranceCompany(JObject.FromObject(new { clientId = T, insuranceId = -1 })));
    }

    [Fact]
    public async Task DeleteSample_CancelsPendingWorkAndTheSampleUnlessAnOrderIsValidated()
    {
        // Sets order 3 to validated, so sample 2 has one validated order when it is deleted.
        using (var cn = Lab()) cn.Execute("UPDATE orders SET o_status = 'V' WHERE o_id = 3; UPDATE results SET r_status = 'V' WHERE r_sid = 2 AND r_status = 'V'");
        Assert.True(await f.Api.xLab_DeleteSample("X7A1"));
        // Returns true even though sample 2 is kept because of its validated order.
        Assert.True(await f.Api.xLab_DeleteSample("X7A2"));
        using var db = Lab();
        // Sample 1 is cancelled (D). Sample 2, which has a validated order, is not cancelled and
        // reads V.
        Assert.Equal(new[] { "1:D", "2:V" }, db.Query<string>("SELECT CONCAT(s_id,':',s_status) FROM samples ORDER BY s_id"));
        // Pending orders 1, 2 and 4 are cancelled; validated order 3 keeps V.
        Assert.Equal(new[] { "1:D", "2:D", "3:V", "4:D" }, db.Query<string>("SELECT CONCAT(o_id,':',o_status) FROM orders ORDER BY o_id"));
        // Every result except sample 2's validated one becomes D, including sample 1's C.
        Assert.Equal(new[] { "1:D", "1:D", "2:D", "2:V" }, db.Query<string>("SELECT CONCAT(r_sid,':',r_status) FROM results ORDER BY 1"));
        // Outbound rows of the cancelled orders and of the cancelled sample are gone.
        Assert.Equal(new[] { 3 }, db.Query<int>("SELECT oo_oid FROM ooutlist"));
        // Sample 1's outbound row is removed and sample 2's remains.
        Assert.Equal(new[] { 2 }, db.Query<int>("SELECT so_sid FROM soutlist"));
    }

    [Fact]
    public void SanitizePhoneAndZip_KeepOnlyUsableValues()
    {
        // Punctuation and spaces are dropped, leaving the ten digits.
        Assert.Equal("8085550123", xLabInteropExtensions.SanitizePhone("(808) 555-0123"));
        foreach (var bad in new[] { " ", "555-0123" })
            Assert.Null(xLabInteropExtensions.SanitizePhone(bad));
        Assert.Equal("96815-1234", xLabInteropExtensions.SanatizeZip("96815-1234"));
        foreach (var bad in new[] { "", "N/A" })
            Assert.Null(xLabInteropExtensions.SanatizeZip(bad));
    }
}
