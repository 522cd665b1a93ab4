/*
 * Exercises ApiService's patient-record operations on tenant "acme" of the shared WebPortal
 * fixture. Each result is checked both through the service and with direct SQL through the
 * fixture's Q, Exec and Count helpers. The helpers below find or create the test, ICD and
 * medication catalog rows a record needs. NewMpo and NewRecord save a full record: one patient,
 * visit, insurance and sample, plus an order with an ICD and a medication. Every class in the
 * collection shares the same databases and notification log, so tests that check notifications
 * first read the log's length and count only what they add after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Dapper;
using WebPortal.Services;
using WebPortal.Types;
using Xunit;
using static WebPortalFixture;
using Search = WebPortal.Types.SyncfusionGridReqModel.SearchModel;
using Sort = WebPortal.Types.SyncfusionGridReqModel.SortModel;

// 008's patient-record jobs (issue 6): record numbers, patients, visits, samples, master patient,
// order entry, collection, sample report, inbox and dashboard, on tenant "acme" of the shared fixture.
// LORVOLIX is the stand-in in stubs/PortalPeers; what it was told is read back from it.
[Collection("WebPortal")]
public class WebPortalRecordTests
{
    const string T = WebPortalFixture.Tenant;
    readonly ApiService api;
    readonly WebPortalFixture fx;
    /// <summary>
    /// xUnit passes the collection's single fixture, so rows written by any test stay in the tenant
    /// database for the rest of the run.
    /// </summary>
    public WebPortalRecordTests(WebPortalFixture f) { fx = f; api = f.Api; }

    static int Count(string sqlFrom, object p = null) => Q<int>("SELECT COUNT(*) FROM " + sqlFrom, p);
    static int TestId(string code)
    {
        // The pattern match accepts only a non-null id. On a miss, the code is inserted as both
        // code and name with priority support on, and the recursive call then finds it.
        if (Q<int?>("SELECT ts_id FROM systests WHERE ts_code=@code", new { code }) is int id) return id;
        Exec("INSERT INTO systests (ts_code, ts_name, ts_supports_priority) VALUES (@code, @code, 1)", new { code });
        return TestId(code);
    }
    static int IcdId(string code)
    {
        // INSERT IGNORE turns a failing insert, such as one that duplicates a key, into a no-op,
        // so either way the idx is read back by code.
        Exec("INSERT IGNORE INTO icd (code, description) VALUES (@code, @code)", new { code });
        return Q<int>("SELECT idx FROM icd WHERE code=@code", new { code });
    }
    static int MedId(string name)
    {
        // Same find-or-create as IcdId, keyed by medication name.
        Exec("INSERT IGNORE INTO medications (name) VALUES (@name)", new { name });
        return Q<int>("SELECT idx FROM medications WHERE name=@name", new { name });
    }
    /// <summary>
    /// Methods that take no tenant argument, such as SaveOrder, still write to the acme database,
    /// which only the client_id claim names. NameIdentifier 7 comes back as the sample's orderedby.
    /// </summary>
    static ClaimsPrincipal User() => new ClaimsPrincipal(new ClaimsIdentity(new[] {
        new Claim("client_id", T), new Claim(ClaimTypes.NameIdentifier, "7"), new Claim("physician_id", "3") }, "test"));

    // A new patient with one visit, insurance, sample (<AUTO> numbers), a GLU order with an ICD and a medication.
    static MasterPatientObject NewMpo(string lname, string sampleRn = "<AUTO>") => new MasterPatientObject
    {
        Patient = new Patient { Patient_mrn = "<AUTO>", Patient_lname = lname, Patient_fname = "Ann", Patient_dob = new DateTime(1980, 2, 3), recordstatus = "New",
            Visits = { new Visit { Visitid = "<AUTO>", Room = "R1", recordstatus = "New",
                VisitInsurance = new VisitInsurance { ppolicynumber = "POL1", recordstatus = "New" },
                Samples = { new Sample { Sample_id = sampleRn, Status = "O", recordstatus = "New",
                    Orders = { new Order { test = TestId("GLU"), priority = "R", recordstatus = "New",
                        OrderIcds = { new OrderIcd { icd_idx = IcdId("E11"), recordstatus = "New" } } } },
                    Medications = { new SampleMedication { med_idx = MedId("Aspirin"), sHrs = "2D", recordstatus = "New" } } } } } }
        }
    };
    async Task<Patient> NewRecord(string lname)
    {
        var mpo = NewMpo(lname);
        // An empty Data.Values means no errors. The save writes ids and real numbers for <AUTO>
        // into these same objects, which callers then read.
        Assert.Empty((await api.InsertOrUpdatePatient(T, mpo)).Data.Values);
        return mpo.Patient;
    }

    [Fact]
    public async Task Patients_AddLookupAndGet()
    {
        // <AUTO> asks the service for a number, so the returned mrn is a real one.
        var a = await api.AddPatient(T, new PatientViewModel { mrn = "<AUTO>", lastName = "Smithers", firstName = "Al", dob = new DateTime(1970, 1, 1) });
        await api.AddPatient(T, new PatientViewModel { mrn = "PL-2", lastName = "Smithson", firstName = "Bo", dob = new DateTime(1971, 1, 1) });
        await api.AddPatient(T, new PatientViewModel { mrn = "PL-3", lastName = "Jones", firstName = "Al" });
        Assert.False(a.mrn.IsEmptyOrAutoRn());
        var count = Count("patient");
        // A second patient with MRN PL-2 must throw and leave the row count unchanged.
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => api.AddPatient(T, new PatientViewModel { mrn = "PL-2", lastName = "Dup" }));
        Assert.Equal(count, Count("patient"));

        // Even with the surrounding spaces and the % inside the name, the search still matches
        // Smithers and Smithson, while Jones is excluded.
        var byName = await api.PagedPatientLookup(T, new PatientLookupReqModel { lastName = " Smi%th ", Take = -1 });
        Assert.Equal(new[] { "Smithers", "Smithson" }, byName.Result.Select(p => p.lastName).ToArray());
        // Adding the birth date keeps only Smithson (1971) and drops Smithers (1970).
        var byDob = await api.PagedPatientLookup(T, new PatientLookupReqModel { lastName = "Smith", dob = new DateTime(1971, 1, 1), Take = -1 });
        Assert.Equal("PL-2", Assert.Single(byDob.Result).mrn);

        // Both Smith patients match; sorted by first name descending they are Bo then Al, so Skip
        // 1, Take 1 leaves Al. Count stays the full match count, 2.
        var grid = await api.PagedGetPatients(T, new SyncfusionGridReqModel { Take = 1, Skip = 1,
            Search = new[] { new Search { Fields = new[] { "lastName" }, Key = "Smith", isStartsWith = true } },
            Sorted = new[] { new Sort { Name = "firstName", Direction = "descending" } } });
        Assert.Equal(2, grid.Count);
        Assert.Equal("Al", Assert.Single(grid.Result).firstName);

        var full = await api.GetPatientByMrn(T, "PL-2");
        Assert.Equal("Smithson", full.Patient_lname);
        // With the second argument true, only the id is filled, so the name comes back null.
        var idOnly = await api.GetPatientByMrn(T, "PL-2", true);
        Assert.Equal(full.patient_id, idOnly.patient_id);
        Assert.Null(idOnly.Patient_lname);
        // An unknown MRN gives null rather than an empty patient.
        Assert.Null(await api.GetPatientByMrn(T, "PL-none"));
        Assert.Equal("Smithers", (await api.GetPatientById(T, a.id.ToString())).Patient_lname);
    }

    [Fact]
    public async Task Visits_InsertUpdateAndRead()
    {
        var p = await api.AddPatient(T, new PatientViewModel { mrn = "<AUTO>", lastName = "Visitor" });
        // All three records are New and numbered <AUTO>, except the sample, whose accession is
        // random so it cannot clash with other tests.
        var v = new Visit { Patientid = p.id, Patient_mrn = p.mrn, Visitid = "<AUTO>", Room = "A", Admitdatetime = new DateTime(2024, 5, 1), recordstatus = "New",
            VisitInsurance = new VisitInsurance { ppolicynumber = "P-1", recordstatus = "New" },
            Samples = { new Sample { Sample_id = "VS-" + Guid.NewGuid().ToString("N")[..8], recordstatus = "New" } } };
        // The insert writes the real visit number and Idx back into v. It keys the insurance row
        // by that Idx and gives the sample the visit's patient.
        Assert.Empty((await api.InsertOrUpdateVisit(T, v)).Data.Values);
        Assert.False(v.Visitid.IsEmptyOrAutoRn());
        Assert.Equal("P-1", Q<string>("SELECT ppolicynumber FROM visitinsurance WHERE visit=@Idx", new { v.Idx }));
        Assert.Equal(p.id, Q<int>("SELECT patient_id FROM sample WHERE visit_id=@Idx", new { v.Idx }));
        // A second visit with a later admit date, used by the sort below.
        var v2 = new Visit { Patientid = p.id, Visitid = "V-B", Admitdatetime = new DateTime(2024, 6, 1), recordstatus = "New" };
        await api.InsertOrUpdateVisit(T, v2);

        // Dirty makes the next call update these records instead of inserting them.
        v.Room = "B"; v.recordstatus = "Dirty";
        v.VisitInsurance.ppolicynumber = "P-2"; v.VisitInsurance.recordstatus = "Dirty";
        Assert.Empty((await api.InsertOrUpdateVisit(T, v)).Data.Values);
        Assert.Equal("B", (await api.GetVisitById(T, v.Visitid)).Room);
        Assert.Equal(v.Visitid, (await api.GetVisitById(T, v.Visitid, true)).Visitid);
        Assert.Null(await api.GetVisitById(T, "V-none"));
        Assert.Equal("P-2", Q<string>("SELECT ppolicynumber FROM visitinsurance WHERE visit=@Idx", new { v.Idx }));
        v.VisitInsurance.pgroupnumber = "G"; v.VisitInsurance.recordstatus = "Dirty";
        Assert.Empty((await api.InsertOrUpdateVisitInsurance(T, v.VisitInsurance)).Data.Values);
        Assert.Equal("G", Q<string>("SELECT pgroupnumber FROM visitinsurance WHERE visit=@Idx", new { v.Idx }));
        // Updating an insurance row that does not exist must report errors instead of succeeding.
        Assert.NotEmpty((await api.InsertOrUpdateVisitInsurance(T, new VisitInsurance { idx = 999999, recordstatus = "Dirty" })).Data.Values);

        // Sorted by admission date descending, V-B (June) comes before v (May).
        var sorted = await api.PagedGetVisitsForPatient(T, p.id.ToString(), new VisitListReqModel { Take = -1,
            Sorted = new[] { new Sort { Name = "admitted", Direction = "descending" } } });
        Assert.Equal(new[] { "V-B", v.Visitid }, sorted.Result.Select(r => r.visitId).ToArray());
        var withIns = await api.PagedGetVisitWithInsuranceByPk(T, v.Idx.ToString());
        var read = Assert.Single(withIns.Result);
        Assert.Equal((v.Visitid, "P-2", "G"), (read.visitId, read.VisitInsurance.primaryPolicy, read.VisitInsurance.primaryGroup));
        Assert.Single((await api.PagedGetVisitWithInsuranceByPk(T, v2.Idx.ToString())).Result); // a new visit gets its (new) insurance record
    }

    [Fact]
    public async Task Samples_SaveReadLookupAndCancel()
    {
        var p = await NewRecord("Sampler");
        var v = p.Visits[0]; var s = v.Samples[0];
        Assert.False(s.Sample_id.IsEmptyOrAutoRn());
        // The medication's "2D" is stored as 48 hours.
        Assert.Equal(48, Q<int>("SELECT hrs FROM sample_meds WHERE sid=@sid", new { s.sid }));
        var order = s.Orders[0];
        // The order's ICD row takes its sid from the order's sample.
        Assert.Equal(s.sid, Q<int>("SELECT sid FROM order_icd WHERE oid=@order_id", new { order.order_id }));
        // Gives priority code R a description, which the test list below returns as priority_desc.
        Exec("INSERT IGNORE INTO systest_priority (code, `desc`) VALUES ('R', 'Routine')");

        // Adds a second ICD to the same order; after saving, the service marks it Existing.
        var icd = new OrderIcd { oid = order.order_id, sid = s.sid, icd_idx = IcdId("I10"), recordstatus = "New" };
        Assert.Empty((await api.InsertOrUpdateOrderIcd(T, icd)).Data.Values);
        Assert.Equal("Existing", icd.recordstatus);
        Assert.Equal(2, Count("order_icd WHERE oid=@order_id", new { order.order_id }));

        Assert.Equal(s.Sample_id, Assert.Single((await api.PagedGetSamplesByVisitPk(T, v.Idx.ToString(), new SyncfusionGridReqModel { Take = -1 })).Result).sampleRn);
        Assert.Equal(s.sid, Assert.Single((await api.PagedGetSampleByRn(T, s.Sample_id)).Result).sid);
        Assert.Equal(s.Sample_id, (await api.GetSampleByPk(T, s.sid.ToString())).Sample_id);
        Assert.Equal(s.sid, (await api.GetSampleByRn(T, s.Sample_id)).sid);
        // With the second argument true, the sample comes back with sid 0.
        Assert.Equal(0, (await api.GetSampleByRn(T, s.Sample_id, true)).sid);

        // SampleRead nests the order's ICDs and the medications, whose hrs is 48. An unknown sid
        // gives Success false.
        var read = Assert.Single((await api.SampleRead(new FindSampleReq { ClientId = T, Sid = s.sid })).Data.Values);
        Assert.Equal(2, Assert.Single(read.Orders).OrderIcds.Count);
        Assert.Equal(48, Assert.Single(read.Medications).hrs);
        Assert.False((await api.SampleRead(new FindSampleReq { ClientId = T, Sid = -1 })).Success);
        read.recordstatus = "Dirty"; read.Placer = "PL2"; // its orders, ICDs and medications were read: not saved again
        Assert.Empty((await api.InsertOrUpdateSample(T, read)).Data.Values);
        // Still one order, two ICDs and one medication: saving the Dirty sample changed only its
        // placer.
        Assert.Equal(("PL2", 1, 2, 1), Q<(string, int, int, int)>("SELECT placer, (SELECT COUNT(*) FROM orders WHERE sample_sid=@sid), " +
            "(SELECT COUNT(*) FROM order_icd WHERE sid=@sid), (SELECT COUNT(*) FROM sample_meds WHERE sid=@sid) FROM sample WHERE sid=@sid", new { s.sid }));
        Assert.NotEmpty((await api.InsertOrUpdateSample(T, new Sample())).Data.Values); // a step that throws is an error

        // A lookup by visit brings back the patient, the visit with its insurance, and the visit's
        // samples.
        var look = (await api.SamplesLookup(new SamplesLookUpReq { ClientId = T, VisitIdx = v.Idx })).Data;
        Assert.True(look.Found);
        Assert.Equal("Sampler", look.Patient.Patient_lname);
        Assert.Equal("POL1", look.Visit.VisitInsurance.ppolicynumber);
        Assert.Equal(s.sid, Assert.Single(look.Values).sid);
        Assert.False((await api.SamplesLookup(new SamplesLookUpReq { ClientId = T, VisitIdx = -1 })).Success);

        // The rows are dynamic and read as dictionaries. The one order, now with two ICDs, is
        // expected as two rows, each carrying the Routine description.
        var tests = (await api.GetTestsForSampleByPk(T, s.sid.ToString())).Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(2, tests.Count);
        Assert.All(tests, r => Assert.Equal("Routine", r["priority_desc"]));
        var meds = (await api.GetMedicationsForSampleByPk(T, s.sid.ToString())).Cast<IDictionary<string, object>>();
        // The stored hours convert back to the text "2D".
        Assert.Equal("2D", Assert.Single(meds)["sHrs"]);

        // Cancelling by accession sets status X on the sample and its order, and the sample then
        // drops out of the visit's list.
        await api.MarkSampleAsCancelled(T, s.Sample_id);
        Assert.Equal("X", Q<string>("SELECT status FROM sample WHERE sid=@sid", new { s.sid }));
        Assert.Equal("X", Q<string>("SELECT status FROM orders WHERE order_id=@order_id", new { order.order_id }));
        Assert.Empty((await api.PagedGetSamplesByVisitPk(T, v.Idx.ToString(), new SyncfusionGridReqModel { Take = -1 })).Result);
    }

    [Fact]
    public void AgeTexts_ConvertBothWays()
    {
        // Hours become the largest whole unit: 8760 is 1Y, 1460 is 2M (a month counts 730 hours),
        // 48 is 2D and 5 is 5H. 0 stays "0" and null gives empty text. The second argument spells
        // out the unit and adds "ago".
        foreach (var (hrs, text, expanded) in new (int?, string, string)[] { (8760, "1Y", "1 Year ago"),
            (1460, "2M", "2 Months ago"), (48, "2D", "2 Days ago"), (5, "5H", "5 Hours ago"), (0, "0", "0"), (null, "", "") })
        {
            Assert.Equal(text, api.HrsToString(hrs));
            Assert.Equal(expanded, api.HrsToString(hrs, true));
        }
        // Parsing ignores case, and a bare number counts as years (3 gives 26280 = 3 × 8760).
        // Fractions, weeks and empty text give null.
        foreach (var (text, hrs) in new (string, int?)[] { ("3", 26280), ("1y", 8760), ("1M", 730), ("2D", 48), ("5h", 5),
            ("2.5D", null), ("2W", null), ("", null) })
        {
            Assert.Equal(hrs, api.HrsToInt(text));
        }
    }

    [Fact]
    public async Task MasterPatient_InsertReadCollapseExpand()
    {
        // The VRN counter in the portal database is claimed and then raised by 1000 before the MRN
        // is claimed. The patient saved next is expected to get the claimed MRN plus one as eight
        // digits; for example, a claim of 41 gives 00000042.
        api.ClaimNextVrn();
        Exec("UPDATE autonumber SET value = value + 1000 WHERE name = 'VRN'", db: WebPortalFixture.PortalDb);
        var mrn = long.Parse(api.ClaimNextMrn());
        var p = await NewRecord("Master");
        Assert.Equal((mrn + 1).ToString("D8"), p.Patient_mrn);
        var v = p.Visits[0]; var s = v.Samples[0];
        // The visit row carries the patient's MRN, and the saved sample is marked Existing.
        Assert.Equal(p.Patient_mrn, Q<string>("SELECT patient_mrn FROM visit WHERE idx=@Idx", new { v.Idx }));
        Assert.Equal("Existing", s.recordstatus);

        // Only the three keys are given. The read fills the patient, the visit with its insurance,
        // and the sample with its orders, ICDs and medications, and puts that same sample object
        // into the visit's Samples.
        var read = await api.ReadMasterPatient(T, new MasterPatientObject { Patient = new Patient { patient_id = p.patient_id }, Visit = new Visit { Idx = v.Idx }, Sample = new Sample { sid = s.sid } });
        Assert.Equal("Master", read.Patient.Patient_lname);
        Assert.Equal("POL1", read.Visit.VisitInsurance.ppolicynumber);
        Assert.Equal(TestId("GLU"), Assert.Single(read.Sample.Orders).test);
        Assert.Single(read.Sample.Orders[0].OrderIcds);
        Assert.Single(read.Sample.Medications);
        Assert.Same(read.Sample, read.Visit.Samples.Single());
        // An unknown patient id gives a result whose Patient is null.
        Assert.Null((await api.ReadMasterPatient(T, new MasterPatientObject { Patient = new Patient { patient_id = -1 } })).Patient);

        // The xLab form nests samples under visits under the patient and carries codes and names:
        // test GLU, ICD E11, and medication Aspirin at "2D".
        var x = (await api.xLab_ReadMasterPatient(T, p.patient_id, v.Idx, s.sid)).Data.MasterPatientObject;
        var xs = x.Patient.Visits.Single().Samples.Single();
        Assert.Equal("GLU", xs.Orders.Single().TestCode);
        Assert.Equal("E11", xs.Orders[0].OrderIcds.Single().icd_code);
        Assert.Equal("2D", xs.Medications.Single().sHrs);
        Assert.Equal("Aspirin", xs.Medications[0].name);
        Assert.Null((await api.xLab_ReadMasterPatient(T, -1, 0, 0)).Data.MasterPatientObject.Patient);

        // PatientExpand lifts the visit, its insurance, its sample and the sample's medications
        // out of the nested patient.
        var expanded = api.PatientExpand(x.Patient);
        Assert.Equal(v.Idx, expanded.Visit.Idx);
        Assert.Equal("POL1", expanded.VisitInsurance.ppolicynumber);
        Assert.Equal(s.sid, expanded.Sample.sid);
        Assert.Single(expanded.SampleMedications);
        // The patient holds one empty visit. Collapsing adds the current Visit as a second visit
        // carrying the current Sample, and the first visit keeps no samples.
        var collapsed = api.CurrentMpColapse(new MasterPatientObject { Patient = new Patient { Visits = { new Visit() } }, Visit = new Visit(), Sample = read.Sample });
        Assert.Equal(2, collapsed.Visits.Count);
        Assert.Same(read.Sample, collapsed.Visits[1].Samples.Single());
        Assert.Empty(collapsed.Visits[0].Samples);

        p.Patient_fname = "Bea"; p.recordstatus = "Dirty";
        v.recordstatus = "Dirty"; v.Room = "R9";
        // Lower-case "<auto>" is also accepted as an automatic number, so the visit ends up with
        // two samples.
        v.Samples.Add(new Sample { Sample_id = "<auto>", recordstatus = "New" });
        Assert.Empty((await api.InsertOrUpdatePatient(T, new MasterPatientObject { Patient = p })).Data.Values);
        Assert.Equal("Bea", Q<string>("SELECT patient_fname FROM patient WHERE patient_id=@patient_id", new { p.patient_id }));
        Assert.Equal("R9", Q<string>("SELECT room FROM visit WHERE idx=@Idx", new { v.Idx }));
        Assert.Equal(2, Count("sample WHERE visit_id=@Idx", new { v.Idx }));
    }

    [Fact]
    public async Task SaveChanges_NewChangedStaleAndUnchanged()
    {
        // The notification log is shared, so its current length marks where this test's
        // notifications start.
        var (lorvolix, told) = (fx.Lorvolix(User()), (await WebPortalFixture.Told()).Count);
        var mpo = NewMpo("Changes");
        var sample = mpo.Patient.Visits[0].Samples[0];
        // The visit and sample are passed as the current Visit and Sample, with the nested lists
        // emptied.
        mpo.Visit = mpo.Patient.Visits[0]; mpo.Patient.Visits.Clear();
        mpo.Visit.Samples.Clear(); mpo.Sample = sample;
        // A new record saves without errors, gets one order and sends one patients/create
        // notification carrying the new patient id.
        Assert.Empty(await api.SaveChanges(T, mpo, lorvolix));
        var pid = mpo.Patient.patient_id;
        Assert.True(pid > 0);
        Assert.Equal(1, Count("orders WHERE sample_sid=@sid", new { sample.sid }));
        var got = Assert.Single(await WebPortalFixture.Told(told));
        Assert.Equal("patients/create", got.Route);
        Assert.Contains($"\"patientId\":{pid}", got.Body);

        // Sets a known lastmodified before the read, so the copy read next carries that value.
        Exec("UPDATE patient SET lastmodified='2024-01-02 03:04:05' WHERE patient_id=@pid", new { pid });
        var edit = await Read(pid, mpo.Visit.Idx, sample.sid);
        edit.Patient.Patient_lname = "Changed";
        Assert.Empty(await api.SaveChanges(T, edit, lorvolix));
        Assert.Equal("Changed", Q<string>("SELECT patient_lname FROM patient WHERE patient_id=@pid", new { pid }));

        var moved = await Read(pid, mpo.Visit.Idx, sample.sid);
        moved.Visit.Room = "R7";
        Assert.Empty(await api.SaveChanges(T, moved, lorvolix));
        Assert.Equal("R7", Q<string>("SELECT room FROM visit WHERE idx=@Idx", new { mpo.Visit.Idx }));

        var placed = await Read(pid, mpo.Visit.Idx, sample.sid);
        placed.Sample.Placer = "PL7"; placed.Sample.Orders[0].priority = "S"; placed.Sample.Medications[0].hrs = 5;
        Assert.Empty(await api.SaveChanges(T, placed, lorvolix));
        Assert.Equal("PL7 S 5", Q<string>("SELECT CONCAT_WS(' ', placer, (SELECT priority FROM orders WHERE sample_sid=sid), " +
            "(SELECT hrs FROM sample_meds m WHERE m.sid=s.sid)) FROM sample s WHERE sid=@sid", new { sample.sid }));

        // The copy is read, then the row's lastmodified is changed under it. The save is refused
        // with error code 2 on Patient, and the stored name stays "Changed".
        var stale = await Read(pid, mpo.Visit.Idx, sample.sid);
        Exec("UPDATE patient SET lastmodified='2024-02-02 00:00:00' WHERE patient_id=@pid", new { pid });
        stale.Patient.Patient_lname = "Stale";
        var err = Assert.Single(await api.SaveChanges(T, stale, lorvolix));
        Assert.Equal(2, err.ErrorCode);
        Assert.Equal("Patient", err.FieldName);
        Assert.Equal("Changed", Q<string>("SELECT patient_lname FROM patient WHERE patient_id=@pid", new { pid }));

        var same = await Read(pid, mpo.Visit.Idx, sample.sid);
        // The trigger stamps island on any UPDATE of patient. Island staying null shows that
        // saving an unchanged copy issues no update. The trigger is dropped even if the assertion
        // fails.
        Exec($"CREATE TRIGGER {WebPortalFixture.TenantDb}_touch BEFORE UPDATE ON patient FOR EACH ROW SET NEW.island = 'touched'");
        try
        {
            Assert.Empty(await api.SaveChanges(T, same, lorvolix));
            Assert.Null(Q<string>("SELECT island FROM patient WHERE patient_id=@pid", new { pid }));
        }
        finally { Exec($"DROP TRIGGER {WebPortalFixture.TenantDb}_touch"); }

        // A new patient reusing an existing MRN fails with one error, and no further notification
        // is sent.
        var dup = NewMpo("Duplicate"); dup.Patient.Patient_mrn = mpo.Patient.Patient_mrn;
        Assert.Contains("Failed to Insert Patient", Assert.Single(await api.SaveChanges(T, dup, lorvolix)).ErrorText);
        Assert.Single(await WebPortalFixture.Told(told));

        // A visit without a sample still saves. Its create notification, which follows this test's
        // first one, carries sampleId 0.
        var bare = NewMpo("Bare"); bare.Visit = bare.Patient.Visits[0]; bare.Patient.Visits.Clear(); bare.Visit.Samples.Clear();
        Assert.Empty(await api.SaveChanges(T, bare, lorvolix));
        Assert.Contains("\"sampleId\":0", Assert.Single(await WebPortalFixture.Told(told + 1)).Body);
    }

    [Fact]
    public async Task SaveMasterPatient_WritesPatientsThenQueriesEachSample()
    {
        var (lorvolix, told) = (fx.Lorvolix(User()), (await WebPortalFixture.Told()).Count);
        TestId("GLU");
        var u = Guid.NewGuid().ToString("N")[..6];
        // Each patient gets MRN "M"+rn and visit "V"+rn with insurance and one sample numbered rn.
        // The random suffix u keeps these numbers apart from other tests.
        Patient P(string rn) => new Patient { Patient_mrn = "M" + rn, patient_id_uuid = Guid.NewGuid().ToString(), Patient_lname = "Mass",
            Visits = { new Visit { Visitid = "V" + rn, VisitInsurance = new VisitInsurance { ppolicynumber = "MP" }, Samples = { new Sample { sample_id = rn } } } } };
        // The Tests list is ordered on each patient's sample: GLU with priority S.
        var mpo = new MasterPatientObject { Patients = { P("SA" + u), P("SB" + u) }, Tests = { new TestOrder { TestCode = "GLU", Priority = "S" } } };
        Assert.Empty(await api.SaveMasterPatient(T, mpo, lorvolix));
        foreach (var p in mpo.Patients)
        {
            var s = p.Visits[0].Samples[0];
            Assert.Equal(p.patient_id, Q<int>("SELECT patient_id FROM sample WHERE sample_id=@sample_id", new { s.sample_id }));
            Assert.Equal("MP", Q<string>("SELECT ppolicynumber FROM visitinsurance WHERE visit=@Idx", new { Idx = p.Visits[0].Idx }));
            Assert.Equal("S", Q<string>("SELECT priority FROM orders WHERE sample_sid=@sid", new { s.sid }));
        }
        var got = await WebPortalFixture.Told(told);
        // One sample/apquery notification per sample, the first patient's first.
        Assert.Equal(new[] { "sample/apquery", "sample/apquery" }, got.Select(g => g.Route).ToArray());
        Assert.Contains("SA" + u, got[0].Body);

        // Saved again with the lastmodified it was read with: written; with an older one: refused.
        var first = mpo.Patients[0];
        first.lastmodified = Q<DateTime>("SELECT lastmodified FROM patient WHERE patient_id=@patient_id", new { first.patient_id });
        first.Patient_lname = "Mass2";
        Assert.Empty(await api.SaveMasterPatient(T, new MasterPatientObject { Patients = { first } }, lorvolix));
        Assert.Equal("Mass2", Q<string>("SELECT patient_lname FROM patient WHERE patient_id=@patient_id", new { first.patient_id }));
        first.lastmodified = new DateTime(2000, 1, 1); first.Patient_lname = "Mass3";
        Assert.Equal("Patient", Assert.Single(await api.SaveMasterPatient(T, new MasterPatientObject { Patients = { first } }, lorvolix)).FieldName);
        Assert.Equal("Mass2", Q<string>("SELECT patient_lname FROM patient WHERE patient_id=@patient_id", new { first.patient_id }));
        // Refused as the second patient: the first one's insert is rolled back too.
        Assert.Single(await api.SaveMasterPatient(T, new MasterPatientObject { Patients = { P("SD" + u), first } }, lorvolix));
        Assert.Equal(0, Count("patient WHERE patient_mrn=@m", new { m = "MSD" + u }));
        // A patient without visits gets an empty one; with no sample there is nothing to query.
        var bare = new Patient { Patient_mrn = "MSE" + u, patient_id_uuid = Guid.NewGuid().ToString(), Patient_lname = "Mass" };
        Assert.Empty(await api.SaveMasterPatient(T, new MasterPatientObject { Patients = { bare } }, lorvolix));
        Assert.Equal(1, Count("visit WHERE patientid=@patient_id", new { bare.patient_id }));

        var unknown = new MasterPatientObject { Patients = { P("SC" + u) }, Tests = { new TestOrder { TestCode = "NOPE" } } };
        // An unknown test code fails with an error naming it, and the notification total since
        // this test began is expected to be three.
        Assert.Contains("NOPE", Assert.Single(await api.SaveMasterPatient(T, unknown, lorvolix)).ErrorText);
        Assert.Equal(3, (await WebPortalFixture.Told(told)).Count);
    }

    [Fact]
    public async Task SaveOrder_AddsModifiesAndRollsBack()
    {
        var (lorvolix, told) = (fx.Lorvolix(User()), (await WebPortalFixture.Told()).Count);
        int glu = TestId("GLU"), chol = TestId("CHOL"), e11 = IcdId("E11"), i10 = IcdId("I10"), asp = MedId("Aspirin"), ibu = MedId("Ibuprofen");
        // A new order: <AUTO> numbers for patient, visit and sample, fasting, physician 3, one GLU
        // order with ICDs E11 and I10, and aspirin at "3H".
        var ctx = new OrderContext
        {
            Patient = new PatientViewModel { mrn = "<AUTO>", lastName = "Entry", firstName = "Eve" },
            Visit = new VisitViewModel { visitId = "<AUTO>" },
            VisitInsurance = new VisitInsuranceViewModel { primaryPolicy = "OE1" },
            Sample = new SampleViewModel { sampleRn = "<AUTO>" },
            SampleOptions = new SampleOptions { Fasting = true },
            SampleOrderingPhysician = new PhysicianViewModel { id = 3 },
            SampleTestOrders = new() { new() { test = glu, priority = "R", icdIds = new[] { e11, i10 } } },
            SampleMedications = new() { new() { med_idx = asp, sHrs = "3H" } }
        };
        // SaveOrder writes the new ids back into the context: ctx.Sample.sid, ctx.Patient.id, and
        // the visit's id used as @id below.
        await api.SaveOrder(User(), ctx, lorvolix);
        var sid = ctx.Sample.sid;
        Assert.Equal(ctx.Patient.id, Q<int>("SELECT patientid FROM visit WHERE idx=@id", ctx.Visit));
        Assert.Equal("OE1", Q<string>("SELECT ppolicynumber FROM visitinsurance WHERE visit=@id", ctx.Visit));
        // orderedby 7 comes from the user's NameIdentifier, and ordering_provider 3 from the
        // chosen physician.
        Assert.Equal((7, 3, true), Q<(int, int, bool)>("SELECT orderedby, ordering_provider, fasting FROM sample WHERE sid=@sid", new { sid }));
        var oid = Q<int>("SELECT order_id FROM orders WHERE sample_sid=@sid AND test=@glu AND status='O'", new { sid, glu });
        Assert.Equal(2, Count("order_icd WHERE oid=@oid", new { oid }));
        var medIdx = Q<int>("SELECT idx FROM sample_meds WHERE sid=@sid AND hrs=3 AND med_idx=@asp", new { sid, asp });
        Assert.Equal("patients/create", Assert.Single(await WebPortalFixture.Told(told)).Route);

        ctx.Patient.lastName = "Entry2";
        // The GLU order, identified by id and sampleId, is raised to S and keeps only I10; CHOL
        // has no id, so it is added. The aspirin row is marked delPending and is deleted, and
        // ibuprofen at "1D" is stored as 24 hours.
        ctx.SampleTestOrders = new() { new() { id = oid, sampleId = sid, test = glu, priority = "S", icdIds = new[] { i10 } }, new() { test = chol, priority = "R" } };
        ctx.SampleMedications = new() { new() { idx = medIdx, sid = sid, med_idx = asp, delPending = true }, new() { med_idx = ibu, sHrs = "1D" } };
        await api.SaveOrder(User(), ctx, lorvolix);
        Assert.Equal("Entry2", Q<string>("SELECT patient_lname FROM patient WHERE patient_id=@id", ctx.Patient));
        Assert.Equal("S", Q<string>("SELECT priority FROM orders WHERE order_id=@oid", new { oid }));
        Assert.Equal($"{i10}", Q<string>("SELECT GROUP_CONCAT(icd_idx) FROM order_icd WHERE oid=@oid", new { oid }));
        var cholOid = Q<int>("SELECT order_id FROM orders WHERE sample_sid=@sid AND test=@chol", new { sid, chol });
        Assert.Equal(ibu, Q<int>("SELECT med_idx FROM sample_meds WHERE sid=@sid AND hrs=24", new { sid }));
        Assert.Equal(1, Count("sample_meds WHERE sid=@sid", new { sid }));
        // The second save of the same patient is notified as patients/update.
        Assert.Equal("patients/update", (await WebPortalFixture.Told(told))[1].Route);

        // Deleting CHOL by its id leaves only the GLU order.
        ctx.SampleTestOrders = new() { new() { id = cholOid, sampleId = sid, delPending = true } }; ctx.SampleMedications = null;
        await api.SaveOrder(User(), ctx, lorvolix);
        Assert.Equal(oid, Q<int>("SELECT order_id FROM orders WHERE sample_sid=@sid", new { sid }));
        Assert.Equal(1, Count("orders WHERE sample_sid=@sid", new { sid }));

        // An existing MRN given explicitly, or an existing accession met after the patient and visit were inserted: nothing stays.
        var counts = Q<(int, int, int)>("SELECT (SELECT COUNT(*) FROM patient), (SELECT COUNT(*) FROM visit), (SELECT COUNT(*) FROM sample)");
        // An order for a new patient named Dup, with the given MRN and accession.
        OrderContext Dup(string mrn, string rn) => new OrderContext { Patient = new() { mrn = mrn, lastName = "Dup" }, Visit = new() { visitId = "<AUTO>" }, Sample = new() { sampleRn = rn } };
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => api.SaveOrder(User(), Dup(ctx.Patient.mrn, "<AUTO>"), lorvolix));
        await Assert.ThrowsAsync<WP2ObjectExistsException>(() => api.SaveOrder(User(), Dup("<AUTO>", ctx.Sample.sampleRn), lorvolix));
        Assert.Equal(counts, Q<(int, int, int)>("SELECT (SELECT COUNT(*) FROM patient), (SELECT COUNT(*) FROM visit), (SELECT COUNT(*) FROM sample)"));
        // The failed saves add no notification, so the total since this test began stays at three.
        Assert.Equal(3, (await WebPortalFixture.Told(told)).Count);
    }

    [Fact]
    public async Task SaveOrder_ModifyOfReadRecordsKeepsTheirOtherColumns()
    {
        // Sets columns outside what the test edits: address, uuid, ward, height, placer, collector
        // and reviewed.
        var p = await NewRecord("Keeper"); var v = p.Visits[0]; var s = v.Samples[0];
        Exec("UPDATE patient SET addr1='A1', patient_id_uuid='U1' WHERE patient_id=@patient_id; UPDATE visit SET ward='W1', height='180' WHERE idx=@Idx; " +
            "UPDATE sample SET placer='PL', collectedby=5, reviewed=1 WHERE sid=@sid", new { p.patient_id, v.Idx, s.sid });
        // The context is built from records read back and turned into view models; only the first
        // name is changed before SaveOrder.
        var ctx = new OrderContext { Patient = (await api.GetPatientById(T, p.patient_id.ToString())).ToViewModel(),
            Visit = (await api.GetVisitById(T, v.Visitid)).ToViewModel(), Sample = (await api.GetSampleByPk(T, s.sid.ToString())).ToViewModel() };
        ctx.Patient.firstName = "Kept";
        await api.SaveOrder(User(), ctx, fx.Lorvolix(User()));
        // Every column set above, and room R1 from NewMpo, must come through unchanged next to the
        // new first name.
        Assert.Equal("Kept A1 U1 R1 W1 180 PL 5 1", Q<string>("SELECT CONCAT_WS(' ', patient_fname, addr1, patient_id_uuid, room, ward, height, placer, collectedby, reviewed) " +
            "FROM patient p JOIN visit v ON v.patientid=p.patient_id JOIN sample s ON s.visit_id=v.idx WHERE s.sid=@sid", new { s.sid }));
    }

    [Fact]
    public async Task UpdateCollectionStatus_MarksOrdersThenSample()
    {
        int glu = TestId("GLU"), chol = TestId("CHOL");
        var s = (await NewRecord("Collect")).Visits[0].Samples[0];
        // A second order, CHOL, still open (O) on the same sample.
        Exec("INSERT INTO orders (sample_sid, test, status) VALUES (@sid, @chol, 'O')", new { s.sid, chol });
        // A collection update for this accession: one container with one test, its collector, and
        // whether the test is received at once.
        UpdateContainer Collect(string test, string by, bool receive) => new UpdateContainer { sample_rn = s.Sample_id,
            containers = { new UpdateContainer.Container { collected_by = by, tests = { new UpdateContainer.Test { test_code = test, auto_receive = receive } } } } };
        // Gives status, collector, and 1 or 0 for whether there is a received time; for example,
        // "C111" means collected by 11 and received.
        string Order(int test) => Q<string>("SELECT CONCAT(status, collector_identifier, received_timestamp IS NOT NULL) FROM orders WHERE sample_sid=@sid AND test=@test", new { s.sid, test });

        await api.UpdateCollectionStatus(User(), Collect("GLU", "11", true));
        Assert.Equal("C111", Order(glu));
        // The sample stays O while its CHOL order is still open.
        Assert.Equal("O", Q<string>("SELECT status FROM sample WHERE sid=@sid", new { s.sid }));
        await api.UpdateCollectionStatus(User(), Collect("CHOL", "12", false));
        Assert.Equal("C120", Order(chol));
        // Once both orders are collected, the sample becomes C, with collectedby 12 and a
        // collected time.
        Assert.Equal("C12", Q<string>("SELECT CONCAT(status, collectedby) FROM sample WHERE sid=@sid AND dtcollected IS NOT NULL", new { s.sid }));
    }

    [Fact]
    public async Task ReadSampleReportFile_ReturnsPdfAndMarksReviewed()
    {
        var s = (await NewRecord("Report")).Visits[0].Samples[0];
        // The report is looked for as <accession>.pdf in the folder that StablePathFrom gives for
        // the accession under this base.
        var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "lfs", "wppr");
        var dir = UniformFileNameHash.StablePathFrom(dest, s.Sample_id);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, s.Sample_id + ".pdf");
        var pdf = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 " + s.Sample_id);
        File.WriteAllBytes(file, pdf);
        try
        {
            // Reading returns the file's bytes and marks the sample reviewed with a review time.
            // The file is deleted even if an assertion fails.
            Assert.Equal(pdf, (await api.ReadSampleReportFileAsync(T, s.Sample_id, User())).file_data);
            Assert.True(Q<bool>("SELECT reviewed FROM sample WHERE sid=@sid AND dt_reviewed IS NOT NULL", new { s.sid }));
        }
        finally { File.Delete(file); }
        // A missing file gives a result with no data, while an accession made of parent-directory
        // steps gives no result at all.
        Assert.Null((await api.ReadSampleReportFileAsync(T, s.Sample_id + "-none", User())).file_data);
        Assert.Null(await api.ReadSampleReportFileAsync(T, "../../../../etc/passwd", User()));
    }

    [Fact]
    public async Task InboxAndDashboard_FilterByViewMode()
    {
        // Four records, named by letter: A is reported; B is reported and reviewed, with a zero
        // collected time on its orders; C is reported but cancelled; D is never reported.
        var rec = new Dictionary<string, Sample>();
        foreach (var n in new[] { "A", "B", "C", "D" }) rec[n] = (await NewRecord("Inbx" + n)).Visits[0].Samples[0];
        Exec("UPDATE sample SET dt_reported = '2024-03-01' WHERE sid=@sid", new { rec["A"].sid });
        Exec("UPDATE sample SET dt_reported = '2024-03-02', reviewed = 1 WHERE sid=@sid", new { rec["B"].sid });
        Exec("UPDATE sample SET dt_reported = '2024-03-03', status = 'X' WHERE sid=@sid", new { rec["C"].sid });
        Exec("UPDATE orders SET collected_timestamp = '0001-01-01 00:00:00' WHERE sample_sid=@sid", new { rec["B"].sid });
        // FilterType selects the view mode, and no Params stands for the default; the name search
        // keeps only these four patients.
        InboxReqModel M(int? mode) => new InboxReqModel { Take = -1, Params = mode == null ? null : new() { ["FilterType"] = mode.Value },
            Search = new[] { new Search { Fields = new[] { "patientName" }, Key = "Inbx", isStartsWith = true } } };
        // Lists each row's fifth name character, the letter after "Inbx", so "CBAD" gives the
        // rows' order.
        async Task<string> Inbox(int? mode) => string.Concat((await api.PagedReadInboxAsync(T, M(mode))).Result.Select(r => r.patientName[4]));
        async Task<string> Dashboard(int? mode) => string.Concat((await api.PagedReadDashboardAsync(T, M(mode))).Result.Select(r => r.patientName[4]));

        // ForSigning shows all four, newest report first and the unreported D last. ForReview,
        // like the default, shows only A, which is reported, not reviewed and not cancelled.
        Assert.Equal("CBAD", await Inbox((int)Inbox_View_Mode.ForSigning));
        Assert.Equal("A", await Inbox((int)Inbox_View_Mode.ForReview));
        Assert.Equal("A", await Inbox(null));
        // Rejected lists only the cancelled C, with its sample id tagged "[Cancelled]"; All leaves
        // C out.
        Assert.Equal("C", await Inbox((int)Inbox_View_Mode.Rejected));
        Assert.EndsWith("[Cancelled]", (await api.PagedReadInboxAsync(T, M((int)Inbox_View_Mode.Rejected))).Result[0].sampleId);
        Assert.Equal("DBA", await Inbox((int)Inbox_View_Mode.All));
        // On the dashboard, the default gives A; ForCollection gives B, whose orders have the zero
        // collected time; and All gives A and B.
        Assert.Equal("A", await Dashboard(null));
        Assert.Equal("B", await Dashboard((int)Dashboard_View_Mode.ForCollection));
        Assert.Equal("AB", await Dashboard((int)Dashboard_View_Mode.All));
        // With FilterType 0, paging one row from offset 1 gives the full count 4 and B, the second
        // row of the four-row list.
        var page = await api.PagedReadInboxAsync(T, new InboxReqModel { Take = 1, Skip = 1, Search = M(0).Search, Params = new() { ["FilterType"] = 0 } });
        Assert.Equal((4, "B"), (page.Count, page.Result.Single().patientName[4..5]));
    }

    /// <summary>
    /// Reads a fresh copy of the record by its three keys, so each SaveChanges step starts from
    /// stored values.
    /// </summary>
    Task<MasterPatientObject> Read(int pid, int vidx, int sid)
        => api.ReadMasterPatient(T, new MasterPatientObject { Patient = new Patient { patient_id = pid }, Visit = new Visit { Idx = vidx }, Sample = new Sample { sid = sid } });
}
