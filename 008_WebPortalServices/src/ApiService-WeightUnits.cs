/*
 * Lists the weight units stored in a client database's parameter table as code and value pairs.
 */
using MySqlConnector;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebPortal.Types;
using Dapper;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        #region WeightUnit Methods
        public async Task<List<WeightUnits>> GetWeightUnits(string clientId_)
        {
            // The aliases Code and Value match the WeightUnits property names, so Dapper maps each
            // param row directly.
            string sql = @"
SELECT p.name AS Code, p.value AS Value
FROM param p
WHERE p.module_name = 'units_weight'";

            using (MySqlConnection clientDb = apidb.Client(clientId_))
            {
                IEnumerable<WeightUnits> result = await clientDb.QueryAsync<WeightUnits>(sql);

                return new List<WeightUnits>(result);
            }
        }
        #endregion
    }
}
