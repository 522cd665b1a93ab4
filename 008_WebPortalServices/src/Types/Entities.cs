/*
 * Row classes mapped to database tables, plus lookup lists and grid row models. A patient tree
 * nests Visits; each visit holds its insurance and Samples, each sample its medications and
 * Orders, and each order its ICD links. Every list and the insurance start empty rather than null.
 * Members marked Write(false) are left out of inserts and updates, and several of them are
 * differently cased aliases over the same value. Each class of the patient tree derives
 * recordstatus from its key: "New" while the key is 0 and "Existing" after, until a caller sets it
 * explicitly, as DiffChanges does with "Dirty".
 */
using System;
using System.Collections.Generic;

namespace WebPortal.Types
{
    /// <summary>
    /// [Key] marks patient_id as generated by the database, so a new Patient holds 0 until it is
    /// inserted.
    /// </summary>
    [Table("patient")]
    public class Patient
    {
        [Key] public int patient_id { get; set; }
        /// <summary>
        /// Gives the same value as patient_id under another casing; Write(false) keeps the column
        /// from being written twice.
        /// </summary>
        [Write(false)] public int Patient_id { get => patient_id; set => patient_id = value; }
        public string patient_id_uuid { get; set; }
        [Write(false)] public string PatientIdUuid { get => patient_id_uuid; set => patient_id_uuid = value; }
        /// <summary>
        /// This is the only member marked Required, so AllColumns reports this column alone as
        /// required.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required] public string Patient_mrn { get; set; }
        public string Patient_lname { get; set; }
        public string Patient_fname { get; set; }
        public string Patient_initial { get; set; }
        public string Patient_maiden { get; set; }
        public string Patient_sex { get; set; }
        public string Patient_ssn { get; set; }
        public DateTime? Patient_dob { get; set; }
        public string Patient_race { get; set; }
        public string Patient_ethnicity { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Homephone { get; set; }
        public string Workphone { get; set; }
        public string Cellphone { get; set; }
        public string Email { get; set; }
        public string Island { get; set; }
        public DateTime? lastmodified { get; set; }
        /// <summary>
        /// Has no setter, so DiffTo and AllColumns skip it; last name "Doe" and first name "Jane"
        /// give "Doe, Jane".
        /// </summary>
        [Write(false)] public string RealName => $"{Patient_lname}, {Patient_fname}";
        /// <summary>
        /// rs overrides the derived value once set; setting it back to null restores the key-based
        /// New or Existing answer.
        /// </summary>
        [Write(false)] public string recordstatus { get => rs ?? (patient_id == 0 ? "New" : "Existing"); set => rs = value; }
        string rs;
        /// <summary>
        /// DiffTo compares this list with the earlier tree's list element by element, in index
        /// order.
        /// </summary>
        public List<Visit> Visits { get; set; } = new List<Visit>();
    }

    [Table("visit")]
    public class Visit
    {
        /// <summary>
        /// Idx is the generated key; visit_id and patient_id are Write(false) aliases of Idx and
        /// Patientid.
        /// </summary>
        [Key] public int Idx { get; set; }
        [Write(false)] public int visit_id { get => Idx; set => Idx = value; }
        public int Patientid { get; set; }
        [Write(false)] public int patient_id { get => Patientid; set => Patientid = value; }
        public string Patient_mrn { get; set; }
        public string Visitid { get; set; }
        public DateTime? Admitdatetime { get; set; }
        public DateTime? dt_visit { get; set; }
        public int? BillingCode { get; set; }
        public string Height { get; set; }
        public string HeightUnits { get; set; }
        public string Weight { get; set; }
        public string WeightUnits { get; set; }
        public string Room { get; set; }
        public string Ward { get; set; }
        public DateTime? lastmodified { get; set; }
        [Write(false)] public string recordstatus { get => rs ?? (Idx == 0 ? "New" : "Existing"); set => rs = value; }
        string rs;
        /// <summary>
        /// Each visit starts with one empty insurance record rather than null, so DiffTo always
        /// walks into it.
        /// </summary>
        public VisitInsurance VisitInsurance { get; set; } = new VisitInsurance();
        public List<Sample> Samples { get; set; } = new List<Sample>();
    }

    [Table("visitinsurance")]
    public class VisitInsurance
    {
        [Key] public int idx { get; set; }
        /// <summary>
        /// visit holds the owning visit's Idx, and visit_id is its alias.
        /// </summary>
        public int visit { get; set; }
        [Write(false)] public int visit_id { get => visit; set => visit = value; }
        /// <summary>
        /// Fields come in groups by the prefixes p, s and g; only the p and s groups carry an
        /// insurer id.
        /// </summary>
        public int? pinsid { get; set; }
        public string pgroupnumber { get; set; }
        public string pplancode { get; set; }
        public string ppolicynumber { get; set; }
        public string plastname { get; set; }
        public string pfirstname { get; set; }
        public string pmi { get; set; }
        public string prelationship { get; set; }
        public int? sinsid { get; set; }
        public string sgroupnumber { get; set; }
        public string splancode { get; set; }
        public string spolicynumber { get; set; }
        public string slastname { get; set; }
        public string sfirstname { get; set; }
        public string smi { get; set; }
        public string srelationship { get; set; }
        public string glastname { get; set; }
        public string gfirstname { get; set; }
        public string gmi { get; set; }
        public string gaddr1 { get; set; }
        public string gaddr2 { get; set; }
        public string gcity { get; set; }
        public string gstate { get; set; }
        public string gzip { get; set; }
        public string grelationship { get; set; }
        public bool? workmanscomp { get; set; }
        public DateTime? lastmodified { get; set; }
        [Write(false)] public string recordstatus { get => rs ?? (idx == 0 ? "New" : "Existing"); set => rs = value; }
        string rs;
    }

    [Table("sample")]
    public class Sample
    {
        /// <summary>
        /// sid is the generated key that other rows point back to, through SampleMedication.sid,
        /// Order.sample_sid and OrderIcd.sid.
        /// </summary>
        [Key] public int sid { get; set; }
        [Write(false)] public int Sid { get => sid; set => sid = value; }
        public string sample_id { get; set; }
        [Write(false)] public string Sample_id { get => sample_id; set => sample_id = value; }
        public int patient_id { get; set; }
        [Write(false)] public int Patient_id { get => patient_id; set => patient_id = value; }
        public int visit_id { get; set; }
        [Write(false)] public int Visit_id { get => visit_id; set => visit_id = value; }
        public string patient_mrn { get; set; }
        public string visit_rn { get; set; }
        public string Status { get; set; }
        public string Placer { get; set; }
        public string Filler { get; set; }
        public bool? Fasting { get; set; }
        public DateTime? Dtcollected { get; set; }
        public int? Collectedby { get; set; }
        public DateTime? Dtordered { get; set; }
        public int? Orderedby { get; set; }
        public int? Ordering_provider { get; set; }
        public bool reviewed { get; set; }
        public DateTime? dt_reviewed { get; set; }
        public DateTime? dt_reported { get; set; }
        public DateTime? lastmodified { get; set; }
        [Write(false)] public string recordstatus { get => rs ?? (sid == 0 ? "New" : "Existing"); set => rs = value; }
        string rs;
        /// <summary>
        /// Both lists start empty, and DiffTo pairs their elements with the earlier tree's by
        /// index.
        /// </summary>
        public List<SampleMedication> Medications { get; set; } = new List<SampleMedication>();
        public List<Order> Orders { get; set; } = new List<Order>();
    }

    [Table("sample_meds")]
    public class SampleMedication
    {
        /// <summary>
        /// hrs is a count of hours; ConvertAge and ReturnAge convert between such a count and its
        /// short text form.
        /// </summary>
        [Key] public int idx { get; set; }
        public int sid { get; set; }
        public int med_idx { get; set; }
        public int? hrs { get; set; }
        [Write(false)] public string name { get; set; }
        [Write(false)] public string sHrs { get; set; }
        [Write(false)] public bool delPending { get; set; }
        [Write(false)] public string recordstatus { get => rs ?? (idx == 0 ? "New" : "Existing"); set => rs = value; }
        string rs;

        /// <summary>
        /// Hours per unit, largest first. ReturnAge relies on this order to pick the largest unit
        /// that divides evenly. A month counts as 730 hours and a year as 8760, so twelve months
        /// make exactly one year.
        /// </summary>
        private static readonly (int hours, char unit)[] units = { (8760, 'Y'), (730, 'M'), (24, 'D'), (1, 'H') };

        /// <summary>An age text ("2D", "3M", "1Y", "5H"; a bare number is years) as hours; null when unreadable.</summary>
        public static int? ConvertAge(string sHrs_)
        {
            if (string.IsNullOrEmpty(sHrs_)) return null;
            var s = sHrs_.ToUpper();
            // A bare number counts as years, so "5" gives 43800.
            if (int.TryParse(s, out var n)) return n * 8760;
            // The unit is the last letter in the text, and the number is all the other characters
            // joined, so "1D2" reads as 12 days, or 288 hours.
            var letter = s.LastOrDefault(char.IsLetter);
            // With no digits left, as in "D", the parse fails and the result is null.
            if (!int.TryParse(new string(s.Where(c => !char.IsLetter(c)).ToArray()), out n)) return null;
            // An unknown letter, as in "2W", matches no entry; Array.Find then returns the default
            // tuple with 0 hours, which yields null.
            var u = Array.Find(units, x => x.unit == letter);
            // For example, "3m" is upper-cased to "3M" and gives 3 × 730 = 2190 hours.
            return u.hours == 0 ? null : n * u.hours;
        }

        /// <summary>Hours in the largest whole unit ("2D"); callers ask for this short form only.</summary>
        public static string ReturnAge(int? hrs_, bool fExpand_ = false)
        {
            if (!hrs_.HasValue) return string.Empty;
            // Zero is written without a unit.
            if (hrs_ == 0) return "0";
            // The 1-hour entry always divides, so a unit is always found. 48 gives "2D", 1460
            // gives "2M", 25 gives "25H" and 8760 gives "1Y", so ConvertAge("12M") reads back as
            // "1Y".
            var u = units.First(x => hrs_ % x.hours == 0);
            return $"{hrs_ / u.hours}{u.unit}";
        }
    }

    [Table("orders")]
    public class Order
    {
        /// <summary>
        /// sample_sid links the order to its sample's sid. test holds a systests ts_id, which
        /// UpdateTestOrders resolves from the test code. TestCode itself is not written.
        /// </summary>
        [Key] public int order_id { get; set; }
        public int sample_sid { get; set; }
        public int? test { get; set; }
        public string status { get; set; }
        public string priority { get; set; }
        public bool? fasting { get; set; }
        public int? ordering_provider { get; set; }
        public int? requestor_identifier { get; set; }
        public DateTime? requested_timestamp { get; set; }
        public int? collector_identifier { get; set; }
        public DateTime? collected_timestamp { get; set; }
        public DateTime? received_timestamp { get; set; }
        [Write(false)] public string TestCode { get; set; }
        [Write(false)] public string recordstatus { get => rs ?? (order_id == 0 ? "New" : "Existing"); set => rs = value; }
        string rs;
        public List<OrderIcd> OrderIcds { get; set; } = new List<OrderIcd>();
    }

    [Table("order_icd")]
    public class OrderIcd
    {
        /// <summary>
        /// Links an icd row through icd_idx to the records named by oid and sid; icd_code is left
        /// out of writes.
        /// </summary>
        [Key] public int idx { get; set; }
        public int oid { get; set; }
        public int sid { get; set; }
        public int icd_idx { get; set; }
        [Write(false)] public string icd_code { get; set; }
        [Write(false)] public string recordstatus { get => rs ?? (idx == 0 ? "New" : "Existing"); set => rs = value; }
        string rs;
    }

    [Table("medications")]
    public class Medication
    {
        [Key] public int Idx { get; set; }
        public string Name { get; set; }
    }

    [Table("icd")]
    public class Icd
    {
        [Key] public int Idx { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    [Table("systests")]
    public class SysTest
    {
        [Key] public int ts_id { get; set; }
        public string ts_code { get; set; }
        public string ts_name { get; set; }
        public string ts_instructions { get; set; }
        public string ts_container { get; set; }
        public bool ts_visible { get; set; }
        public int? ts_order { get; set; }
        public bool? ts_supports_priority { get; set; }
        public bool? ts_requires_approval { get; set; }
    }

    [Table("systest_priority")]
    public class TestPriority
    {
        /// <summary>
        /// ExplicitKey means the caller supplies code rather than the database generating it, and
        /// inserts write it.
        /// </summary>
        [ExplicitKey] public string code { get; set; }
        public string desc { get; set; }
    }

    [Table("physicians")]
    public class PhysicianEntity
    {
        [Key] public int Physician_id { get; set; }
        public string Physician_code { get; set; }
        public string Physician_upin { get; set; }
        public string Physician_lname { get; set; }
        public string Physician_fname { get; set; }
        public string Physician_mname { get; set; }
        public bool Enabled { get; set; }
    }

    [Table("user")]
    public class WebPortalUser
    {
        [Key] public int user_id { get; set; }
        public string user_code { get; set; }
        public string user_fname { get; set; }
        public string user_lname { get; set; }
        public string full_name { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string action_name { get; set; }
        public bool enabled { get; set; }
        public long permissions { get; set; }
        /// <summary>
        /// acl and permissions are the same bits; setting acl overwrites permissions, and only
        /// permissions is stored.
        /// </summary>
        [Write(false)] public eACL acl { get => (eACL)permissions; set => permissions = (long)value; }
        /// <summary>
        /// Get-only, so it is rebuilt from permissions on each read and is never written.
        /// </summary>
        public PermissionList Permissions => new PermissionList(permissions);

        /// <summary>
        /// A flags enum: its values are bits to be combined in permissions, and None is 0.
        /// </summary>
        [Flags]
        public enum eACL : long
        {
            None = 0,
            Admin_Api_Users_Master_Getter = 1
        }

        public class PermissionList
        {
            private readonly long bits;
            public PermissionList(long bits_) { bits = bits_; }
            /// <summary>
            /// FromAcl and Serialize pass the bits through unchanged, so the two round-trip.
            /// </summary>
            public static PermissionList FromAcl(eACL acl_) => new PermissionList((long)acl_);
            public long Serialize() => bits;
        }
    }

    [Table("insurance")]
    public class InsuranceCompany
    {
        [Key] public int Idx { get; set; }
        public string CarrierCode { get; set; }
        public string Name { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Contact { get; set; }
    }

    [Table("billingtype")]
    public class BillingType
    {
        [Key] public int idx { get; set; }
        public string code { get; set; }
        public string desc { get; set; }
    }

    [Table("race")]
    public class Race
    {
        [Key] public int idx { get; set; }
        public string code { get; set; }
        public string description { get; set; }
    }

    [Table("ethnicgroup")]
    public class EthnicGroup
    {
        [Key] public int idx { get; set; }
        public string code { get; set; }
        public string description { get; set; }
    }

    [Table("relationship")]
    public class Relationship
    {
        [Key] public int idx { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The LIS's ethnic groups (xLab database).</summary>
    [Table("ethnicgroup")]
    public class XLabEthnicGroup
    {
        /// <summary>
        /// Uses the same table name as EthnicGroup but with e_-prefixed columns, so each class fits
        /// only its own database's table.
        /// </summary>
        [Key] public int e_idx { get; set; }
        public string e_code { get; set; }
        public string e_desc { get; set; }
    }

    [Table("param")]
    public class ParamEntity
    {
        [Key] public int idx { get; set; }
        public string module_name { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }

    [Table("navstrip")]
    public class NavStripItem
    {
        [Key] public int idx { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public int Parent { get; set; }
        public int Order { get; set; }
        public long Permission { get; set; }
    }

    [Table("homepage")]
    public class HomePageEntity
    {
        [Key] public int idx { get; set; }
        public string name { get; set; }
        public string url { get; set; }
    }

    public class OrderDefaults
    {
        public string fdto { get; set; }
        public string field { get; set; }
        public bool required { get; set; }
    }

    public class CodeValue
    {
        public string Code { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The three subclasses add no members and differ only by type.
    /// </summary>
    public class Gender : CodeValue { }
    public class HeightUnits : CodeValue { }
    public class WeightUnits : CodeValue { }

    public class DashboardRowModel
    {
        public int sid { get; set; }
        public string sampleId { get; set; }
        public string patientName { get; set; }
        public string patientMrn { get; set; }
        public DateTime? patientDob { get; set; }
        public string patientGender { get; set; }
        public string sampleStatus { get; set; }
        public string orders { get; set; }
    }

    /// <summary>
    /// An inbox row is a dashboard row plus the time the sample was reported.
    /// </summary>
    public class InboxRowModel : DashboardRowModel
    {
        public DateTime? reportedOn { get; set; }
    }

    /// <summary>
    /// Explicit values keep each mode's number fixed even if the members are reordered.
    /// </summary>
    public enum Inbox_View_Mode { ForSigning = 0, ForReview = 1, Rejected = 2, All = 3 }
    public enum Dashboard_View_Mode { ForCollection = 0, Reviewed = 1, All = 2 }
}
