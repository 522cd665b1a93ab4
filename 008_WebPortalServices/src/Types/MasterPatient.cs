/*
 * Carries a patient with its visit, insurance, sample, medications and tests through create and
 * lookup requests, and compares and writes such patient trees. DiffTo walks two record trees by
 * reflection and gathers each differing record into a shared DiffContextContainer.
 * UpdatePatiendObj then reads that container, so it must run after DiffTo has filled it.
 * UpdateTestOrders inserts orders on a connection and transaction owned by the caller, leaving
 * commit or rollback to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using xLab.Enums;

namespace WebPortal.Types
{
    /// <summary>
    /// A single request or response body holding one patient's records side by side; its lists
    /// start empty.
    /// </summary>
    public class MasterPatientObject
    {
        public Patient Patient { get; set; }
        public Visit Visit { get; set; }
        public VisitInsurance VisitInsurance { get; set; }
        public Sample Sample { get; set; }
        public List<SampleMedication> SampleMedications { get; set; } = new List<SampleMedication>();
        public List<Patient> Patients { get; set; } = new List<Patient>();
        public List<TestOrder> Tests { get; set; } = new List<TestOrder>();
    }

    /// <summary>A test ordered for a patient's first sample by its code.</summary>
    public class TestOrder
    {
        public string TestCode { get; set; }
        public string Priority { get; set; }
        public string OrderedFor { get; set; }
    }

    public class CreateMasterPatientResp
    {
        public MasterPatientObject MasterPatientObject { get; set; } = new MasterPatientObject();
    }

    public class FindSampleReq
    {
        public string ClientId { get; set; }
        public int Sid { get; set; }
    }

    public class FindSampleResp
    {
        public List<Sample> Values { get; set; } = new List<Sample>();
    }

    public class SamplesLookUpReq
    {
        public string ClientId { get; set; }
        public int VisitIdx { get; set; }
    }

    public class SamplesLookUpResp
    {
        public bool Found { get; set; }
        public Patient Patient { get; set; }
        public Visit Visit { get; set; }
        public List<Sample> Values { get; set; } = new List<Sample>();
    }

    public struct GridRequestContext
    {
        public SyncfusionGridReqModel model_;
    }

    public class UpdateContainer
    {
        public string sample_rn { get; set; }
        public List<Container> containers { get; set; } = new List<Container>();

        public class Container
        {
            public string collected_by { get; set; }
            public List<Test> tests { get; set; } = new List<Test>();
        }

        public class Test
        {
            public string test_code { get; set; }
            public bool auto_receive { get; set; }
        }
    }

    public class DataGridColumn
    {
        public string ColumnName { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>What DiffTo found: each record of the compared-to tree that differs.</summary>
    public class DiffContextContainer
    {
        /// <summary>
        /// Root is the first now_ that DiffTo saw, the top of the compared-to tree. Changes lists
        /// children before their parents, since a record is added only after all its members have
        /// been walked.
        /// </summary>
        public object Root { get; set; }
        public List<object> Changes { get; } = new List<object>();
    }

    public static class DiffChanges
    {
        /// <summary>
        /// Value-like types, including nullable ones, are compared with Equals; anything else is
        /// walked as a list or as a nested record.
        /// </summary>
        private static bool IsValue(Type t) => (Nullable.GetUnderlyingType(t) ?? t) is var u
            && (u.IsPrimitive || u.IsEnum || u == typeof(string) || u == typeof(decimal) || u == typeof(DateTime));

        /// <summary>
        /// Collects the differing values of the two record trees, member by member and list element
        /// by index; a record holding a changed one counts as changed too. A stored (not "New")
        /// record the first tree lacks is not compared (CurrentMpColapse adds a read visit and
        /// sample to the tree a second time).
        /// </summary>
        public static bool DiffTo(this object was_, object now_, DiffContextContainer diff_, eDiffMode mode_)
        {
            // Only the outermost call sets Root; nested calls find it already set.
            diff_.Root ??= now_;
            // Nothing is compared when now_ is null. A record with no counterpart goes on only if
            // its recordstatus is "New", so a type without recordstatus is skipped in that case.
            if (now_ == null || was_ == null && (string)now_.GetType().GetProperty("recordstatus")?.GetValue(now_) != "New")
                return false;
            var changed = false;
            foreach (var p in now_.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Read-only members such as RealName are skipped, as are indexers and recordstatus
                // itself. Write(false) aliases are compared as well, since they are writable.
                if (!p.CanRead || !p.CanWrite || p.Name == "recordstatus" || p.GetIndexParameters().Length > 0) continue;
                // With no counterpart, every member is compared against null, so an int key of 0
                // already differs; a new record of the patient tree therefore always counts as
                // changed.
                var a = was_ == null ? null : p.GetValue(was_);
                var b = p.GetValue(now_);
                var inner = false;
                if (IsValue(p.PropertyType))
                    inner = !Equals(a, b);
                else if (b is IList lb)
                {
                    // Elements are paired by index. An element with no counterpart at its index is
                    // compared against null, and elements found only in the earlier list are not
                    // visited.
                    var la = a as IList;
                    for (int i = 0; i < lb.Count; i++)
                        inner |= DiffTo(la != null && i < la.Count ? la[i] : null, lb[i], diff_, mode_);
                }
                else if (b != null)
                    inner = DiffTo(a, b, diff_, mode_);
                // A change anywhere below marks this record as changed too, so every parent of a
                // changed sample is listed as well.
                changed |= inner;
            }
            if (changed) diff_.Changes.Add(now_);
            return changed;
        }

        /// <summary>
        /// The compared-to patient with each changed record marked "Dirty" (records never stored
        /// stay "New"), or null when nothing differs.
        /// </summary>
        public static Patient UpdatePatiendObj(Patient was_, DiffContextContainer diff_)
        {
            // When nothing changed, the tree is left untouched and null tells the caller there is
            // nothing to save.
            if (diff_.Changes.Count == 0) return null;
            foreach (var target in diff_.Changes)
            {
                var status = target.GetType().GetProperty("recordstatus");
                // Records still "New" keep that status, and a type without recordstatus is left as
                // it is.
                if (status != null && (string)status.GetValue(target) != "New") status.SetValue(target, "Dirty");
            }
            // Returns the tree DiffTo compared against; was_ comes back only when Root is not a
            // Patient.
            return diff_.Root as Patient ?? was_;
        }

        /// <summary>
        /// Columns come from the Patient type, not from this instance's values: its writable
        /// value-typed members with no Write attribute. Aliases, recordstatus, RealName and Visits
        /// are therefore left out.
        /// </summary>
        public static IEnumerable<DataGridColumn> AllColumns(this Patient patient_)
        {
            foreach (var p in typeof(Patient).GetProperties())
                if (p.CanWrite && IsValue(p.PropertyType) && p.GetCustomAttribute<WriteAttribute>() == null)
                    yield return new DataGridColumn { ColumnName = p.Name, IsRequired = p.IsDefined(typeof(RequiredAttribute)) };
        }

        /// <summary>Orders each test (by its code) on the patient's first sample; the errors of each test.</summary>
        public static async Task<List<List<SaveUpdateError>>> UpdateTestOrders(this MySqlConnection db_, MySqlTransaction txn_,
            Patient patient_, List<TestOrder> tests_)
        {
            var result = new List<List<SaveUpdateError>>();
            // Every test goes to the first visit's first sample, whose sid must already be stored,
            // since it becomes each order's sample_sid.
            var sample = patient_.Visits.FirstOrDefault()?.Samples.FirstOrDefault();
            // A null list yields an empty result. Otherwise there is one error list per test, in
            // the same order, and it is empty when the order was inserted. Ordering a known code A
            // and an unknown code B gives [[], [Unknown test 'B']].
            foreach (var t in tests_ ?? new List<TestOrder>())
            {
                var errors = new List<SaveUpdateError>();
                // The test is looked up by its code inside the caller's transaction, even when
                // there is no sample.
                var testId = await db_.QueryFirstOrDefaultAsync<int?>(
                    "SELECT ts_id FROM systests WHERE ts_code = @code", new { code = t.TestCode }, txn_);
                // When both apply, a missing sample is reported rather than an unknown code.
                if (sample == null || testId == null)
                    errors.Add(new SaveUpdateError
                    {
                        ErrorCode = WP2Error.SaveError,
                        FieldName = t.TestCode,
                        ErrorText = sample == null
                            ? $"No sample to order '{t.TestCode}' on for {t.OrderedFor}"
                            : $"Unknown test '{t.TestCode}'"
                    });
                else
                    await db_.InsertAsync(new Order
                    {
                        sample_sid = sample.sid,
                        test = testId,
                        status = "O",
                        priority = t.Priority,
                        requested_timestamp = DateTime.Now,
                        ordering_provider = sample.Ordering_provider
                    }, txn_);
                result.Add(errors);
            }
            return result;
        }
    }
}
