/*
 * Returns one page of reported, non-cancelled samples for the dashboard grid, each with patient
 * details and a one-line summary of its orders. A base query is extended, in order, by a view-mode
 * filter, the grid's search terms, GROUP BY and the grid's sort. The query then runs against the
 * client database together with a total row count.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using WebPortal.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        
        /// <summary>
        /// This gets a page of reported sample records (based on the given filter model)
        /// for the dashboard
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="model_"></param>
        /// <returns></returns>
        public async Task<PagedResponse<DashboardRowModel>> PagedReadDashboardAsync(string clientId_, SyncfusionGridReqModel model_)
        {
            // The LEFT JOINs behave like inner joins, because the WHERE clause requires both a
            // sample id and an order id. The joins produce one row per order until the GROUP BY
            // collapses them. Missing name parts become empty: a patient with only the last name
            // Smith shows as "Smith, ". The orders column reads like "CBC [C], BMP [P]".
            var sql = new StringBuilder(@"
SELECT
    s.`sid`,
    CONCAT(s.`sample_id`, (CASE s.`status`
        WHEN 'x' THEN ' [Cancelled]'
        ELSE '' END)
    ) AS sampleId,
    CONCAT(
        CASE WHEN pt.`patient_lname` IS NOT NULL THEN pt.`patient_lname` ELSE '' END, ', ', 
        CASE WHEN pt.`patient_fname` IS NOT NULL THEN pt.`patient_fname` ELSE '' END,
        CASE WHEN pt.`patient_initial` IS NOT NULL THEN CONCAT(' ', pt.`patient_initial`) ELSE ''
    END) AS patientName,
    pt.`patient_mrn` AS patientMrn,
    pt.`patient_dob` AS patientDob,
    pt.`patient_sex` AS patientGender,
    s.`status` AS sampleStatus,
    (SELECT GROUP_CONCAT(CONCAT(ts.`ts_code`,' [',o.`status`,']') SEPARATOR ', ')
        FROM `orders` o
        LEFT JOIN `systests` ts ON o.`test` = ts.`ts_id`
        WHERE o.`sample_sid` = s.`sid`) AS orders
FROM
    `patient` AS pt
LEFT JOIN `sample` AS s ON s.`patient_id` = pt.`patient_id`
LEFT JOIN `orders` AS o ON o.`sample_sid` = s.`sid`
LEFT JOIN `systests` ts ON o.`test` = ts.`ts_id`
WHERE 1=1
    AND s.sample_id IS NOT NULL 
    AND o.order_id IS NOT NULL
    AND s.`dt_reported` is NOT NULL
    AND s.`dt_reported` != '0001-01-01 00:00:00'
    AND s.`status` != 'X'
");     
            
            // When the request carries no FilterType, the Reviewed view is used.
            int filterType = model_.GetParam("FilterType", (int)Dashboard_View_Mode.Reviewed).value;
            
            /*
             * Filter based on the Dashboard View switch position
             */
            var dbParams = new DynamicParameters();
            switch (filterType)
            {
                case (int) Dashboard_View_Mode.Reviewed:
                    // The Reviewed view lists only samples not yet marked reviewed.
                    sql.AppendLine("AND s.`reviewed` = FALSE");
                    
                    break;
                
                case (int) Dashboard_View_Mode.All:
                    break;
                
                // ForCollection and any unrecognised mode select orders whose collected_timestamp
                // still equals DateTime.MinValue, the same minimum date the base query excludes
                // from dt_reported.
                case (int) Dashboard_View_Mode.ForCollection:
                default:
                    sql.AppendLine("AND o.`collected_timestamp` = @timestamp");
                    dbParams.Add("@timestamp", DateTime.MinValue);

                    break;
            }
            
            // Search runs before GROUP BY is appended, so whatever it adds lands in the WHERE
            // part. A patientName search spans the last name, first name and initial columns, and
            // any other field maps to null.
            Details.ApplySearch(model_, sql, dbParams, field => field switch {
                "sampleId" => new [] { "s.sample_id" },
                "patientName" => new [] { "pt.patient_lname", "pt.patient_fname", "pt.patient_initial" },
                _ => null
            });

            // One row per sample.
            sql.AppendLine("GROUP BY s.sample_id");
            
            // Only these result aliases can be sorted, and each maps to itself, so ORDER BY uses
            // the computed alias names.
            Details.ApplySort(model_, sql, field => field switch {
                "sampleId" => field,
                "patientDob" => field,
                "patientGender" => field,
                "patientName" => field,
                _ => null
            });

            var clientDb = apidb.Client(clientId_);
            try
            {
                // Returns the total matching row count along with the rows for the requested page;
                // Skip is echoed back so the grid can place the page.
                var (rowCount, result) = await clientDb.QueryAsync_WithRowCount<DashboardRowModel>(sql, dbParams, model_);
                
                return new PagedResponse<DashboardRowModel>
                {
                    Result      = result.ToArray(),
                    Count       = rowCount,
                    Skip        = model_.Skip
                };

            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }       
 
    }
}
