/*
 * Manages a client's ICD codes. It serves grid pages with search and sort, inserts new codes and
 * returns the full list. Paged rows and newly added entities are turned into view models before
 * they are returned. Each method holds its own client connection only for its one query and
 * disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using WebPortal.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        public async Task<PagedResponse<IcdViewModel>> PagedGetIcds(string clientId_,
            SyncfusionGridReqModel model_)
        {
            // WHERE 1=1 gives search conditions a clause to attach to, whether or not any are
            // added.
            var sql = new StringBuilder(@"
SELECT * FROM icd WHERE 1=1
");
            var dbParams = new DynamicParameters();
            
            // The grid's code and description fields map to the Code and Description columns;
            // search on any other field maps to null.
            Details.ApplySearch(model_, sql, dbParams, field => field switch {
                "code" => new [] { "Code" },
                "description" => new [] { "Description" },
                _ => null
            });

            // Sorting is accepted only on code.
            Details.ApplySort(model_, sql, field => field switch {
                "code" => field,
                _ => null
            });

            var clientDb = apidb.Client(clientId_);
            try
            {
                // Rows are read as Icd entities and converted with ToViewModel before they go back
                // to the grid.
                var (rowCount, result) = await clientDb.QueryAsync_WithRowCount<Icd>(sql, dbParams, model_);
                return new PagedResponse<IcdViewModel>
                {
                    Result      = result.Select(r => r.ToViewModel()).ToArray(),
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
        
        public async Task<IcdViewModel> AddIcd(string clientId_, IcdAddModel model_)
        {
            try
            {
                using (var clientDb = apidb.Client(clientId_))
                {
                    var entity = model_.ToEntity();
                    
                    // InsertAsync returns the new row's identity value, which is copied into Idx
                    // so the returned view model carries the database key.
                    entity.Idx = await clientDb.InsertAsync(entity);

                    return entity.ToViewModel();
                }
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // A duplicate-key insert is reported as an existing object, naming the requested
                // code.
                throw new WP2ObjectExistsException($"ICD with code '{model_.Code}' already exists.");
            }
        }
        

        /// <summary>
        /// Get all the ICD codes and descriptions
        /// </summary>
        /// <returns></returns>
        public async Task<List<Icd>> GetIcds(string clientId_)
        {
            var clientDb = apidb.Client(clientId_);
            try
            {
                // Reads every ICD row without paging; for large tables, PagedGetIcds returns a
                // bounded page instead.
                return (await clientDb.GetAllAsync<Icd>()).ToList();
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }
        
       
    }
}
