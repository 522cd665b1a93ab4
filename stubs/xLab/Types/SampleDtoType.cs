// Stand-in for the maker's LIS client library (xLab.Types): a sample of the LIS database
// (stubs/xLab/xlab.sql) with its medications, results, orders, order ICDs and outbound rows, as the
// web portal's interop reads them with Dapper.
using System;
using System.Collections.Generic;
using xLab.Enums;

namespace xLab.Types
{
    public class SampleDtoType
    {
        public int s_id { get; set; }
        public string s_accno { get; set; }
        public string s_placersample { get; set; }
        public string s_fillersample { get; set; }
        public bool? s_fasting { get; set; }
        public string s_status { get; set; }
        public DateTime? s_dtcollected { get; set; }
        public DateTime? s_dtordered { get; set; }
        public DateTime? s_dtreceived { get; set; }
        public int? s_bycollected { get; set; }
        public string collectedBy { get; set; }
        public int? s_byordered { get; set; }
        public string orderedby { get; set; }
        public int? s_orderphysician { get; set; }
        public string doc_code { get; set; }
        public eStatus Status { get; set; }
        public List<SampleMedicationDtoType> medications { get; set; } = new List<SampleMedicationDtoType>();
        public List<SampleResultDtoType> SampleResults { get; set; } = new List<SampleResultDtoType>();
        public List<OrderDtoType> orders { get; set; } = new List<OrderDtoType>();
        public List<SoutlistTypeDto> Soutlist { get; set; } = new List<SoutlistTypeDto>();
        public List<OoutlistTypeDto> Ooutlist { get; set; } = new List<OoutlistTypeDto>();
    }

    public class SampleMedicationDtoType
    {
        public int sd_sid { get; set; }
        public int? sd_mid { get; set; }
        public string pmed_name { get; set; }
        public int? sd_hrs { get; set; }
    }

    public class SampleResultDtoType
    {
        public int r_sid { get; set; }
        public string r_status { get; set; }
        public eStatus Status { get; set; }
    }

    public class OrderDtoType
    {
        public int o_id { get; set; }
        public int o_sid { get; set; }
        public int? o_testid { get; set; }
        public string ts_code { get; set; }
        public string ts_name { get; set; }
        public string cs_name { get; set; }
        public string cs_notes { get; set; }
        public string o_status { get; set; }
        public DateTime? o_dtcollected { get; set; }
        public eStatus Status { get; set; }
        public List<OrderIcdDtoType> Icds { get; set; } = new List<OrderIcdDtoType>();
    }

    public class OrderIcdDtoType
    {
        public int? x_oid { get; set; }
        public string x_icd { get; set; }
        public string icd_desc { get; set; }
        public eStatus Status { get; set; }
    }

    public class OoutlistTypeDto
    {
        public int oo_oid { get; set; }
        public eStatus Status { get; set; }
    }

    public class SoutlistTypeDto
    {
        public int so_sid { get; set; }
        public eStatus Status { get; set; }
    }
}
