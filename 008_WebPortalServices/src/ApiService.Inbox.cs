/*
 * Serves the inbox grid and the insurance-company list. The paged inbox query starts from samples
 * that have orders, then adds a filter chosen by view mode, then search, GROUP BY and an ORDER BY.
 * The ORDER BY comes from the grid's sort request when the AllowSorting parameter is true,
 * otherwise from a fixed default per view mode. Insurance companies are either read in full or
 * inserted one at a time, with a duplicate key reported as an existing object.
 */
using System;
using System.Collections.Generic;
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
        /// This gets a page of sample records (based on the given filter model)
        /// for the inbox
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="model_"></param>
        /// <returns></returns>
        public async Task<PagedResponse<InboxRowModel>> PagedReadInboxAsync(string clientId_,
            InboxReqModel model_)
        {
            // Unlike the dashboard query, this one turns the minimum-date marker in dt_reported
            // into NULL for reportedOn, and its order summary lists only tests flagged visible.
            var sql = new StringBuilder(@"
SELECT
    s.`sid`,
    CONCAT(s.`sample_id`, (CASE s.`status`
        WHEN 'x' THEN ' [Cancelled]'
        ELSE '' END)
    ) AS sampleId,
    (CASE s.`dt_reported`
        WHEN '0001-01-01 00:00:00' THEN NULL
        ELSE s.`dt_reported`
    END) AS reportedOn,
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
        WHERE o.`sample_sid` = s.`sid` AND ts.`ts_visible` = TRUE) AS orders
FROM
    `patient` AS pt
LEFT JOIN `sample` AS s ON s.`patient_id` = pt.`patient_id`
LEFT JOIN `orders` AS o ON o.`sample_sid` = s.`sid`
LEFT JOIN `systests` ts ON o.`test` = ts.`ts_id`
WHERE 1=1
    AND s.`sample_id` IS NOT NULL
    AND o.`order_id` IS NOT NULL
");
            
            // When the request carries no FilterType, the ForReview view is used.
            int filterType = model_.GetParam("FilterType", (int) Inbox_View_Mode.ForReview).value;
            
            // ForSigning and any unrecognised value add no filter. ForReview keeps reported,
            // unreviewed, non-cancelled samples. Rejected keeps only status 'X'. All leaves out
            // the statuses 'V' and 'X'.
            var sm = filterType switch {
                (int) Inbox_View_Mode.ForSigning => string.Empty,
                /*ForReview*/
                (int) Inbox_View_Mode.ForReview =>
@"
AND s.`dt_reported` is NOT NULL
AND s.`dt_reported` != '0001-01-01 00:00:00'
AND s.`reviewed` = FALSE
AND s.`status` != 'X'
",
                (int) Inbox_View_Mode.Rejected => 
@"
AND s.`status` = 'X'
",
                (int) Inbox_View_Mode.All => 
@"
AND s.`status` NOT IN ('V', 'X')
",
                _ => string.Empty
                
            };
            
            var dbParams = new DynamicParameters();
            // The filter goes in before search and GROUP BY, so all of them stay inside the WHERE
            // part.
            sql.AppendLine(sm); //filter
            
            Details.ApplySearch(model_, sql, dbParams, field => field switch {
                "sampleId" => new [] { "s.sample_id" },
                "patientName" => new [] { "pt.patient_lname", "pt.patient_fname", "pt.patient_initial" },
                _ => null
            });

            sql.AppendLine("GROUP BY s.sample_id");

            // AllowSorting defaults to false, so grid sort requests are ignored unless the caller
            // turns it on.
            if (model_.GetParam("AllowSorting", false).value)
            {
                Details.ApplySort(model_, sql, field => field switch
                {
                    "sampleId" => field,
                    "reportedOn" => field,
                    "patientDob" => field,
                    "patientGender" => field,
                    "patientName" => field,
                    _ => null
                });
            }
            else
            {
                //! Apply default sorting
                var (columnName, order) = filterType switch
                {
                    (int) Inbox_View_Mode.ForSigning => ("reportedOn", "DESC"),
                    (int) Inbox_View_Mode.ForReview => ("reportedOn", "DESC"),
                    (int) Inbox_View_Mode.Rejected => ("sampleId", "DESC"),
                    (int) Inbox_View_Mode.All => ("sampleId", "DESC"),
                    _ => ("sampleId", "DESC")
                };
                // Column and direction always come from the fixed tuples above, never from the
                // request. For example, ForReview produces ORDER BY reportedOn DESC.
                sql.AppendLine($"ORDER BY {columnName} {order}");
            }

            var clientDb = apidb.Client(clientId_);
            try
            {
                var (rowCount, result) = await clientDb.QueryAsync_WithRowCount<InboxRowModel>(sql, dbParams, model_);
                
                return new PagedResponse<InboxRowModel>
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
        
        public async Task<List<InsuranceCompany>> GetInsuranceCompanies(string clientId_)
        {
            var clientDb = apidb.Client(clientId_);
            try
            {
                // Reads every insurance company row without filtering or paging.
                return (await clientDb.GetAllAsync<InsuranceCompany>()).ToList();
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }
        
        /// <summary>
        /// Add a new insurance company
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="dto_"></param>
        public async Task<InsuranceCompany> AddInsuranceCompany(string clientId_, InsuranceCompany dto_)
        {
            try
            {
                using (var clientDb = apidb.Client(clientId_))
                {
                    var entity = dto_;
                    
                    // The caller's own object receives the new identity in Idx and is returned, so
                    // the caller sees the key on the instance it passed in.
                    entity.Idx = await clientDb.InsertAsync(dto_);

                    return dto_;
                }
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // A duplicate-key insert is reported as an existing object, naming the carrier
                // code.
                throw new WP2ObjectExistsException($"Insurance company with code '{dto_.CarrierCode}' already exists.");
            }
        }
        
    }
}
