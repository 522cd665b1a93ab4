/*
 * Read-only lookups against a client database: rows of the requiredfields table, either all of
 * them or one section's, and code/value pairs from the param table for sex and for height units.
 * Every method opens its own client connection, runs one Dapper query, copies the rows into a list
 * and disposes the connection in a finally block, so a failed query still releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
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
        /// Provide a FieldMetadata set for a given section.
        /// </summary>
        /// <param name="section_"></param>
        /// <returns></returns>
        public async Task<List<OrderDefaults>> GetFieldMetadataFor(string clientId_, string section_)
        {
            var clientDb = apidb.Client(clientId_);
            try
            {
                // The section is matched against the fdto column, so an unknown section gives an
                // empty list rather than an error.
                var sql = "SELECT * FROM requiredfields WHERE fdto = @fdto";
                var result = await clientDb.QueryAsync<OrderDefaults>(sql, new
                {
                    fdto = section_
                });
			
                return result.ToList();
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }
        
        /// <summary>
        /// Retrieves all the defined field metadata on the system
        /// </summary>
        /// <returns></returns>
        public async Task<List<OrderDefaults>> GetAllFieldMetadata(string clientId_)
        {
            var clientDb = apidb.Client(clientId_);
            try
            {
                var sql = "SELECT * FROM requiredfields";
                // No filter: every requiredfields row for every section is returned.
                var result = await clientDb.QueryAsync<OrderDefaults>(sql);
			
                return result.ToList();
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }

        public async Task<List<Gender>> GetGenders(string clientId_)
        {
            // The param table holds several lookups, told apart by module_name; the name and value
            // columns are aliased to the Code and Value properties of Gender.
            var sql = @"
SELECT
    p.name AS Code,
    p.value AS Value
FROM
    param p
WHERE
    p.module_name = 'sex'";

            var clientDb = apidb.Client(clientId_);
            try
            {
                return (await clientDb.QueryAsync<Gender>(sql)).ToList();
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }

        public async Task<List<HeightUnits>> GetHeightUnits(string clientId_)
        {
            // Same lookup pattern as the sex codes, restricted to the height-unit rows.
            var sql = @"
SELECT p.name AS Code, p.value AS Value
FROM param p
WHERE p.module_name = 'units_height'";

            var clientDb = apidb.Client(clientId_);
            try
            {
                return (await clientDb.QueryAsync<HeightUnits>(sql)).ToList();
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }

        
    }
}
