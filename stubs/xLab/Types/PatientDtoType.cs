// Stand-in for the maker's LIS client library (xLab.Types): the patient, visit and visit insurance
// rows of the LIS database (stubs/xLab/xlab.sql) as the web portal's interop reads them with Dapper.
using System;
using xLab.Enums;

namespace xLab.Types
{
    public class PatientDtoType
    {
        public string pt_mrn { get; set; }
        public string pt_ssn { get; set; }
        public DateTime? pt_dob { get; set; }
        public string pt_sex { get; set; }
        public string pt_maidenname { get; set; }
        public string pt_lname { get; set; }
        public string pt_fname { get; set; }
        public string pt_mi { get; set; }
        public int? pt_race { get; set; }
        public string sr_code { get; set; }
        public int? pt_ethnicgroup { get; set; }
        public string pt_addr1 { get; set; }
        public string pt_addr2 { get; set; }
        public string pt_city { get; set; }
        public string pt_city2 { get; set; }
        public string pt_state { get; set; }
        public string pt_zip { get; set; }
        public string pt_country { get; set; }
        public string pt_hphone { get; set; }
        public string pt_wphone { get; set; }
        public string pt_cell { get; set; }
        public string pt_email { get; set; }
        public int? pt_primaryphysician { get; set; }
        public eStatus status { get; set; }
        public VisitDtoType visit { get; set; }
    }

    public class VisitDtoType
    {
        public string v_id { get; set; }
        public DateTime? v_dtadmit { get; set; }
        public int? v_billtype { get; set; }
        public string bt_code { get; set; }
        public string bt_desc { get; set; }
        public string bt_description { set => bt_desc = value; }
        public decimal? v_height { get; set; }
        public string v_heightunits { get; set; }
        public decimal? v_weight { get; set; }
        public string v_weightunits { get; set; }
        public string v_room { get; set; }
        public string v_ward { get; set; }
        public eStatus Status { get; set; }
        public VisitInsuranceDtoType VisitInsurance { get; set; }
        public SampleDtoType sample { get; set; }
    }

    public class VisitInsuranceDtoType
    {
        public string vins_vid { get; set; }
        public string vins_glname { get; set; }
        public string vins_gfname { get; set; }
        public string vins_gmi { get; set; }
        public string vins_gaddr1 { get; set; }
        public string vins_gaddr2 { get; set; }
        public string vins_gcity { get; set; }
        public string vins_gstate { get; set; }
        public string vins_gzip { get; set; }
        public int? vins_grelationship { get; set; }
        public bool? vins_workmanscomp { get; set; }
        public int? vins_pinsurance { get; set; }
        public string primarycarrier { get; set; }
        public string vins_pgroup { get; set; }
        public string vins_pplancode { get; set; }
        public string vins_ppolicy { get; set; }
        public string vins_pfname { get; set; }
        public string vins_plname { get; set; }
        public string vins_pmi { get; set; }
        public int? vins_prelationship { get; set; }
        public int? vins_sinsurance { get; set; }
        public string secondarycarrier { get; set; }
        public string vins_sgroup { get; set; }
        public string vins_splancode { get; set; }
        public string vins_spolicy { get; set; }
        public string vins_sfname { get; set; }
        public string vins_slname { get; set; }
        public string vins_smi { get; set; }
        public int? vins_srelationship { get; set; }
        public eStatus Status { get; set; }
    }
}
