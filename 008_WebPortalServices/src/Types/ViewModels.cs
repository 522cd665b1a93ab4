/*
 * Holds the models the portal's JSON uses for patients, visits, insurance, samples, test orders,
 * physicians, users, ICD codes and parameters. It also holds the extension methods that turn
 * database entities into these models and back. Each ToViewModel returns null for a null entity
 * and otherwise sets the renamed fields by hand. For the patient, visit, insurance and sample
 * models, the private Cols step then copies each remaining property whose name and type match on
 * both sides, so those columns survive a read followed by a write of the whole row. Visit.ToEntity
 * also needs the patient model, which supplies the visit's patient id and MRN.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebPortal.Types
{
    /// <summary>A patient as the portal's forms show it; AddPatient stores it in the patient table.</summary>
    [Table("patient")]
    public class PatientViewModel
    {
        /// <summary>
        /// The camelCase properties are the names that JSON reads and writes, and they carry
        /// Write(false). The JsonIgnore'd patient_ aliases below hold the same values under the
        /// table's column names, so for the table mapping the alias is the writable side of each
        /// value.
        /// </summary>
        [Write(false)] public int id { get; set; }
        [Write(false)] public string mrn { get; set; }
        [Write(false)] public string lastName { get; set; }
        [Write(false)] public string firstName { get; set; }
        [Write(false)] public string initial { get; set; }
        [Write(false)] public string gender { get; set; }
        [Write(false)] public DateTime? dob { get; set; }
        [Write(false)] public string ssn { get; set; }
        /// <summary>
        /// There is one stored value behind each pair, so setting patient_id sets id and the
        /// reverse; this alias is the Key of the patient table mapping.
        /// </summary>
        [Key, JsonIgnore] public int patient_id { get => id; set => id = value; }
        [JsonIgnore] public string patient_mrn { get => mrn; set => mrn = value; }
        [JsonIgnore] public string patient_lname { get => lastName; set => lastName = value; }
        [JsonIgnore] public string patient_fname { get => firstName; set => firstName = value; }
        [JsonIgnore] public string patient_initial { get => initial; set => initial = value; }
        [JsonIgnore] public string patient_sex { get => gender; set => gender = value; }
        [JsonIgnore] public DateTime? patient_dob { get => dob; set => dob = value; }
        [JsonIgnore] public string patient_ssn { get => ssn; set => ssn = value; }
        // The row's other columns, under the entity's names, so an update of the whole row keeps them.
        public string patient_id_uuid { get; set; }
        public string Patient_maiden { get; set; }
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
    }

    /// <summary>
    /// Holds the visit fields that the form edits. The patient the visit belongs to is not kept
    /// here; it is passed to ToEntity beside the model.
    /// </summary>
    public class VisitViewModel
    {
        public int id { get; set; }
        public string visitId { get; set; }
        public DateTime? admitted { get; set; }
        public int? billingCode { get; set; }
        // The row's other columns, under the entity's names (patient id and MRN come from the patient).
        public DateTime? dt_visit { get; set; }
        public string Height { get; set; }
        public string HeightUnits { get; set; }
        public string Weight { get; set; }
        public string WeightUnits { get; set; }
        public string Room { get; set; }
        public string Ward { get; set; }
        public DateTime? lastmodified { get; set; }
        /// <summary>
        /// Filled on read from the entity's own insurance. ToEntity(VisitViewModel) does not carry
        /// it back, and Cols skips it because the entity's property is of another type, so
        /// insurance is saved through its own ToEntity.
        /// </summary>
        public VisitInsuranceViewModel VisitInsurance { get; set; }
    }

    /// <summary>
    /// The primary and secondary insurance ids, policy numbers and group numbers map onto the
    /// entity's p- and s-prefixed fields such as pinsid and ppolicynumber; the remaining columns
    /// pass through Cols by name.
    /// </summary>
    public class VisitInsuranceViewModel
    {
        public int id { get; set; }
        public int visit { get; set; }
        public int? primaryInsurance { get; set; }
        public string primaryPolicy { get; set; }
        public string primaryGroup { get; set; }
        public int? secondaryInsurance { get; set; }
        public string secondaryPolicy { get; set; }
        public string secondaryGroup { get; set; }
        // The row's other columns, under the entity's names.
        public string pplancode { get; set; }
        public string plastname { get; set; }
        public string pfirstname { get; set; }
        public string pmi { get; set; }
        public string prelationship { get; set; }
        public string splancode { get; set; }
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
    }

    /// <summary>
    /// sid is the numeric row key and sampleRn is the entity's sample_id string. The patient and
    /// visit appear both as numeric ids and as the MRN and visit_rn strings, each mapped one to
    /// one.
    /// </summary>
    public class SampleViewModel
    {
        public int sid { get; set; }
        public string sampleRn { get; set; }
        public int patientId { get; set; }
        public string patientMrn { get; set; }
        public int visitId { get; set; }
        public string visitRn { get; set; }
        public string status { get; set; }
        public bool? fasting { get; set; }
        public DateTime? dtOrdered { get; set; }
        public DateTime? dtCollected { get; set; }
        public int? orderedBy { get; set; }
        public int? orderingPhysician { get; set; }
        // The row's other columns, under the entity's names.
        public string Placer { get; set; }
        public string Filler { get; set; }
        public int? Collectedby { get; set; }
        public bool reviewed { get; set; }
        public DateTime? dt_reviewed { get; set; }
        public DateTime? dt_reported { get; set; }
        public DateTime? lastmodified { get; set; }
    }

    public class SampleOptions
    {
        public bool? Fasting { get; set; }
    }

    /// <summary>
    /// ToEntity turns icdIds into one order-to-ICD link per id; delPending is not carried into the
    /// Order entity.
    /// </summary>
    public class OrderViewModel
    {
        public int id { get; set; }
        public int sampleId { get; set; }
        public int? test { get; set; }
        public string priority { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a form that sends no ICD codes gives an order with no
        /// links; ToEntity also treats null as empty.
        /// </summary>
        public int[] icdIds { get; set; } = Array.Empty<int>();
        public bool delPending { get; set; }
    }

    /// <summary>What the order entry form sends: the patient, visit, insurance, sample, its test orders and medications.</summary>
    public class OrderContext
    {
        public PatientViewModel Patient { get; set; }
        public VisitViewModel Visit { get; set; }
        public VisitInsuranceViewModel VisitInsurance { get; set; }
        public SampleViewModel Sample { get; set; }
        /// <summary>
        /// Created by default, so it exists when the posted JSON has no options. The two lists
        /// below have no default and stay null when they are absent.
        /// </summary>
        public SampleOptions SampleOptions { get; set; } = new SampleOptions();
        public PhysicianViewModel SampleOrderingPhysician { get; set; }
        public List<OrderViewModel> SampleTestOrders { get; set; }
        public List<SampleMedication> SampleMedications { get; set; }
    }

    public class PhysicianViewModel
    {
        public int id { get; set; }
        public string code { get; set; }
        public string upin { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public bool enabled { get; set; }
    }

    /// <summary>
    /// Has no id, so ToEntity gives the entity id 0 unless the object is really a
    /// PhysicianEditModel.
    /// </summary>
    public class PhysicianAddModel
    {
        public string code { get; set; }
        public string upin { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public bool enabled { get; set; }
    }

    /// <summary>
    /// This id reaches the entity only through the runtime type test in
    /// ToEntity(PhysicianAddModel).
    /// </summary>
    public class PhysicianEditModel : PhysicianAddModel
    {
        public int id { get; set; }
    }

    public class UserViewModel
    {
        public int id { get; set; }
        public string code { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string username { get; set; }
        public string homePage { get; set; }
        public bool enabled { get; set; }
        public WebPortalUser.PermissionList Permissions { get; set; }
    }

    /// <summary>
    /// The password and acl go into the entity as given. UserViewModel carries neither of them,
    /// only the Permissions list.
    /// </summary>
    public class UserAddModel
    {
        public string code { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string homePage { get; set; }
        public bool enabled { get; set; }
        public WebPortalUser.eACL acl { get; set; }
    }

    /// <summary>
    /// As with physicians, this id reaches the entity only when ToEntity sees this runtime type.
    /// </summary>
    public class UserEditModel : UserAddModel
    {
        public int id { get; set; }
    }

    public class IcdViewModel
    {
        public int id { get; set; }
        public string code { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Has no id, so the Icd that ToEntity builds keeps Idx at its default.
    /// </summary>
    public class IcdAddModel
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class ParamViewModel
    {
        public string module { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Only the patient, visit, insurance and sample conversions end with Cols; the other
    /// conversions copy only the fields they list.
    /// </summary>
    public static class ViewModelMaps
    {
        // Copies onto to_ each of its properties that from_ has under the same name and type (the columns above).
        private static T Cols<T>(this T to_, object from_)
        {
            // typeof(T) gives the public properties of the declared target type, while
            // from_.GetType() searches the source's runtime type. A target property is set only
            // when it has a setter and the source has a readable property with the same
            // case-sensitive name and exactly the same type. For example, a string Addr1 on both
            // sides is copied, but int on one side and int? on the other is skipped. A null from_
            // throws at GetType, and returning to_ lets the call chain after an object
            // initializer.
            foreach (var p in typeof(T).GetProperties())
                if (p.CanWrite && from_.GetType().GetProperty(p.Name) is { CanRead: true } f && f.PropertyType == p.PropertyType) p.SetValue(to_, f.GetValue(from_));
            return to_;
        }

        /// <summary>
        /// The eight renamed fields are set by hand. Cols then fills the address, phone, race and
        /// other columns whose names and types the model shares with Patient.
        /// </summary>
        public static PatientViewModel ToViewModel(this Patient e_) => e_ == null ? null : new PatientViewModel
        {
            id = e_.patient_id,
            mrn = e_.Patient_mrn,
            lastName = e_.Patient_lname,
            firstName = e_.Patient_fname,
            initial = e_.Patient_initial,
            gender = e_.Patient_sex,
            dob = e_.Patient_dob,
            ssn = e_.Patient_ssn
        }.Cols(e_);

        /// <summary>
        /// There is no null check, so a null model throws on m_.id. Cols copies the shared columns
        /// back, which lets a model read with ToViewModel and then edited keep its other columns
        /// when it is written whole.
        /// </summary>
        public static Patient ToEntity(this PatientViewModel m_) => new Patient
        {
            patient_id = m_.id,
            Patient_mrn = m_.mrn,
            Patient_lname = m_.lastName,
            Patient_fname = m_.firstName,
            Patient_initial = m_.initial,
            Patient_sex = m_.gender,
            Patient_dob = m_.dob,
            Patient_ssn = m_.ssn
        }.Cols(m_);

        /// <summary>
        /// The nested insurance is converted here, and it is null when the visit has none, because
        /// ToViewModel returns null for null.
        /// </summary>
        public static VisitViewModel ToViewModel(this Visit e_) => e_ == null ? null : new VisitViewModel
        {
            id = e_.Idx,
            visitId = e_.Visitid,
            admitted = e_.Admitdatetime,
            billingCode = e_.BillingCode,
            VisitInsurance = e_.VisitInsurance.ToViewModel()
        }.Cols(e_);

        /// <summary>
        /// patient_ supplies Patientid and Patient_mrn, so a null patient throws. The visit's
        /// VisitInsurance is not set by this method.
        /// </summary>
        public static Visit ToEntity(this VisitViewModel m_, PatientViewModel patient_) => new Visit
        {
            Idx = m_.id,
            Visitid = m_.visitId,
            Admitdatetime = m_.admitted,
            BillingCode = m_.billingCode,
            Patientid = patient_.id,
            Patient_mrn = patient_.mrn
        }.Cols(m_);

        /// <summary>
        /// Follows the patient pattern: the renamed ids, policy numbers and group numbers are set
        /// by hand and the pass-through columns come from Cols. A null model throws.
        /// </summary>
        public static VisitInsurance ToEntity(this VisitInsuranceViewModel m_) => new VisitInsurance
        {
            idx = m_.id,
            visit = m_.visit,
            pinsid = m_.primaryInsurance,
            ppolicynumber = m_.primaryPolicy,
            pgroupnumber = m_.primaryGroup,
            sinsid = m_.secondaryInsurance,
            spolicynumber = m_.secondaryPolicy,
            sgroupnumber = m_.secondaryGroup
        }.Cols(m_);

        public static VisitInsuranceViewModel ToViewModel(this VisitInsurance e_) => e_ == null ? null : new VisitInsuranceViewModel
        {
            id = e_.idx,
            visit = e_.visit,
            primaryInsurance = e_.pinsid,
            primaryPolicy = e_.ppolicynumber,
            primaryGroup = e_.pgroupnumber,
            secondaryInsurance = e_.sinsid,
            secondaryPolicy = e_.spolicynumber,
            secondaryGroup = e_.sgroupnumber
        }.Cols(e_);

        /// <summary>
        /// Twelve fields map by hand. Cols adds Placer, Filler, Collectedby, the review and report
        /// dates and lastmodified wherever their names and types match.
        /// </summary>
        public static SampleViewModel ToViewModel(this Sample e_) => e_ == null ? null : new SampleViewModel
        {
            sid = e_.sid,
            sampleRn = e_.sample_id,
            patientId = e_.patient_id,
            patientMrn = e_.patient_mrn,
            visitId = e_.visit_id,
            visitRn = e_.visit_rn,
            status = e_.Status,
            fasting = e_.Fasting,
            dtOrdered = e_.Dtordered,
            dtCollected = e_.Dtcollected,
            orderedBy = e_.Orderedby,
            orderingPhysician = e_.Ordering_provider
        }.Cols(e_);

        /// <summary>
        /// The reverse of ToViewModel(Sample), under the same null and Cols rules.
        /// </summary>
        public static Sample ToEntity(this SampleViewModel m_) => new Sample
        {
            sid = m_.sid,
            sample_id = m_.sampleRn,
            patient_id = m_.patientId,
            patient_mrn = m_.patientMrn,
            visit_id = m_.visitId,
            visit_rn = m_.visitRn,
            Status = m_.status,
            Fasting = m_.fasting,
            Dtordered = m_.dtOrdered,
            Dtcollected = m_.dtCollected,
            Orderedby = m_.orderedBy,
            Ordering_provider = m_.orderingPhysician
        }.Cols(m_);

        /// <summary>
        /// There is no Cols step here. Each ICD id becomes an OrderIcd that repeats the order and
        /// sample ids: id 7, sampleId 3 and icdIds {10, 12} give the links (7, 3, 10) and (7, 3,
        /// 12). A repeated ICD id gives a repeated link, and a null icdIds gives none.
        /// </summary>
        public static Order ToEntity(this OrderViewModel m_) => new Order
        {
            order_id = m_.id,
            sample_sid = m_.sampleId,
            test = m_.test,
            priority = m_.priority,
            OrderIcds = (m_.icdIds ?? Array.Empty<int>())
                .Select(i => new OrderIcd { oid = m_.id, sid = m_.sampleId, icd_idx = i })
                .ToList()
        };

        /// <summary>
        /// Copies only the listed fields, so the entity's middle name does not reach the view
        /// model.
        /// </summary>
        public static PhysicianViewModel ToViewModel(this PhysicianEntity e_) => e_ == null ? null : new PhysicianViewModel
        {
            id = e_.Physician_id,
            code = e_.Physician_code,
            upin = e_.Physician_upin,
            lastName = e_.Physician_lname,
            firstName = e_.Physician_fname,
            enabled = e_.Enabled
        };

        /// <summary>
        /// A PhysicianEditModel passed as its base type still gives its id. A plain add model, such
        /// as one for a new physician, gives 0.
        /// </summary>
        public static PhysicianEntity ToEntity(this PhysicianAddModel m_) => new PhysicianEntity
        {
            Physician_id = (m_ as PhysicianEditModel)?.id ?? 0,
            Physician_code = m_.code,
            Physician_upin = m_.upin,
            Physician_lname = m_.lastName,
            Physician_fname = m_.firstName,
            Physician_mname = m_.middleName,
            Enabled = m_.enabled
        };

        /// <summary>
        /// The home page comes from action_name, and no password leaves the entity through this
        /// model.
        /// </summary>
        public static UserViewModel ToViewModel(this WebPortalUser e_) => e_ == null ? null : new UserViewModel
        {
            id = e_.user_id,
            code = e_.user_code,
            firstName = e_.user_fname,
            lastName = e_.user_lname,
            username = e_.username,
            homePage = e_.action_name,
            enabled = e_.enabled,
            Permissions = e_.Permissions
        };

        /// <summary>
        /// full_name joins the first and last names with a space and trims the result. "Jane" and
        /// "Doe" give "Jane Doe", "Jane" with a null last name gives "Jane", and two nulls give an
        /// empty string. The id follows the same edit-model test as for physicians.
        /// </summary>
        public static WebPortalUser ToEntity(this UserAddModel m_) => new WebPortalUser
        {
            user_id = (m_ as UserEditModel)?.id ?? 0,
            user_code = m_.code,
            user_fname = m_.firstName,
            user_lname = m_.lastName,
            full_name = $"{m_.firstName} {m_.lastName}".Trim(),
            username = m_.username,
            password = m_.password,
            action_name = m_.homePage,
            enabled = m_.enabled,
            acl = m_.acl
        };

        public static IcdViewModel ToViewModel(this Icd e_) => e_ == null ? null : new IcdViewModel
        {
            id = e_.Idx,
            code = e_.Code,
            description = e_.Description
        };

        /// <summary>
        /// Sets only the code and description; Idx stays at its default.
        /// </summary>
        public static Icd ToEntity(this IcdAddModel m_) => new Icd { Code = m_.Code, Description = m_.Description };

        /// <summary>
        /// Parameters are converted only in this direction here.
        /// </summary>
        public static ParamViewModel ToViewModel(this ParamEntity e_) => e_ == null ? null : new ParamViewModel
        {
            module = e_.module_name,
            name = e_.name,
            value = e_.value
        };
    }
}
