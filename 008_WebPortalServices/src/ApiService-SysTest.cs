/*
 * Serves the systests table in several ways: a paged grid listing, full lookups of tests and
 * priorities, an insert, and the orders of one sample joined with their test, priority and ICD
 * data. The paged listing builds SQL in a StringBuilder and lets the Details helpers append filter
 * and sort clauses. Each helper is limited to the columns returned by its switch.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WebPortal.Types;

namespace WebPortal.Services
{   
    public partial class ApiService
    {
        public async Task<PagedResponse<SysTest>> PagedGetAllSystests(string clientId_, SyncfusionGridReqModel model_)
        {
            // WHERE 1=1 lets each appended filter start with AND whether or not another filter
            // came before it.
            var sql = new StringBuilder(@"
SELECT * FROM systests WHERE 1=1
");
            var parm = new DynamicParameters();

            // we can only search/filter fields that are in this list
            Details.ApplySearch(model_, sql, parm, field =>
            {
                switch (field)
                {
                    case "ts_id": return new[] { "ts_id" };
                    case "ts_name": return new[] { "ts_name" };
                    case "ts_code": return new[] { "ts_code" };
                    case "ts_visible": return new[] { "ts_visible" };
                }
                return null;
            });
            
            // Sorting also accepts ts_order, which search does not. Grid field names are used
            // unchanged as column names.
            Details.ApplySort(model_, sql, field =>
            {
                switch (field)
                {
                    case "ts_id":
                    case "ts_name":
                    case "ts_code":
                    case "ts_order":
                    case "ts_visible":
                        return field;
                }
                return null;
            });

            using (var clientDb = apidb.Client(clientId_))
            {
                // The helper returns the total matching count together with the page of rows. Skip
                // is echoed back so the grid can place the page.
                var (count, rows) = await clientDb.QueryAsync_WithRowCount<SysTest>(sql, parm, model_);
                return new PagedResponse<SysTest>()
                {
                    Result = rows.ToArray(),
                    Count = count,
                    Skip = model_.Skip
                };
            }
        }

        public async Task<List<object>> GetTestsForSampleByPk(string clientId_, string samplePk_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // Yields one row per order and ICD pair. An order with three ICD codes gives three
                // rows, and an order with none still gives one row with null ICD columns from the
                // LEFT JOINs. The INNER JOINs drop any order whose test, sample or priority code
                // has no matching row.
                var sql = @"
SELECT
    o.order_id,
    o.sample_sid AS sid,
    o.priority AS priority_code,
    o.status AS order_status,
    s.status AS sample_status,
    stp.desc AS priority_desc,
    st.ts_id,
    st.ts_supports_priority,
    i.idx AS icd_id,
    i.code,
    i.description
FROM orders o
INNER JOIN systests st ON o.test = st.ts_id
INNER JOIN sample s ON o.sample_sid = s.sid
INNER JOIN systest_priority stp ON o.priority = stp.code
LEFT JOIN order_icd oi ON o.order_id = oi.oid
LEFT JOIN icd i ON oi.icd_idx = i.idx
WHERE s.sid = @samplePk
";
                // Rows come back as untyped Dapper objects, so their member names are the column
                // aliases in the query.
                return (await clientDb.QueryAsync<object>(sql, new { samplePk = samplePk_} )).ToList();
            }
        }
        public async Task<List<TestPriority>> GetTestPriorities(string clientId_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                return (await clientDb.GetAllAsync<TestPriority>()).ToList();
            }
        }

        public async Task<List<SysTest>> GetSysTests(string clientId_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                return (await clientDb.GetAllAsync<SysTest>()).ToList();
            }
        }

        public async Task<int?> InsertTestAsync(string ClientId_, SysTest dto_)
        {
            using (var clientDb = apidb.Client(ClientId_))
            {
                // dto2 and dto_ refer to the same object, so the generated key written to dto2 is
                // what dto_.ts_id returns.
                var dto2 = dto_;
                var id = await clientDb.InsertAsync(dto_);
                dto2.ts_id = id;
                return dto_.ts_id;
            }
        }
    }
}
