// Stand-in for the maker's LIS client library (xLab.Types): the physician, user, test, order-entry
// test setting, insurance company and data server rows of the LIS database (stubs/xLab/xlab.sql) as
// the web portal's interop reads them with Dapper.
namespace xLab.Types
{
    public class PhysicianDtoType
    {
        public int doc_id { get; set; }
        public string doc_code { get; set; }
        public string doc_upin { get; set; }
        public string doc_lname { get; set; }
        public string doc_fname { get; set; }
        public string doc_middlename { get; set; }
        public string doc_password { get; set; }
    }

    public class UserDtoType
    {
        public int UID { get; set; }
        public string ucode { get; set; }
        public string UFname { get; set; }
        public string ULname { get; set; }
        public string ULogin { get; set; }
        public string UPassword { get; set; }
    }

    public class TestDtoType
    {
        public int ts_id { get; set; }
        public string ts_code { get; set; }
        public string ts_name { get; set; }
        public string ts_note { get; set; }
        public int? ts_primarycontainer { get; set; }
        public string ts_container { get; set; }
    }

    public class XoeTypeDto
    {
        public int xoe_facility { get; set; }
        public string xoe_tscode { get; set; }
        public bool xoe_allowpriority { get; set; }
        public bool xoe_requires_approval { get; set; }
        public int xoe_order { get; set; }
    }

    public class InsuranceCompanyDtoType
    {
        public int ins_id { get; set; }
        public string ins_carriercode { get; set; }
        public string ins_name { get; set; }
        public string ins_addr1 { get; set; }
        public string ins_addr2 { get; set; }
        public string ins_city { get; set; }
        public string ins_state { get; set; }
        public string ins_zip { get; set; }
        public string ins_phone { get; set; }
        public string ins_fax { get; set; }
        public string ins_contact { get; set; }
    }

    public class xDataServerDto
    {
        public string xds_name { get; set; }
        public string xds_ip { get; set; }
        public int xds_port { get; set; }
    }
}
