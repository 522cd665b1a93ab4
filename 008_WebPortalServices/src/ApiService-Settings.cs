/*
 * Reads rows of the client's param table: all of them, those of one module, or one row by module
 * and name. Each row is mapped to a ParamViewModel. GetSettingValue builds on GetSetting to return
 * a single value with a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebPortal.Types;
using MySqlConnector;
using System.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace WebPortal.Services
{    
    public partial class ApiService
    {
        public async Task<List<ParamViewModel>> GetAllSettings(string clientId_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                return (await clientDb.GetAllAsync<ParamEntity>()).Select(r => r.ToViewModel()).ToList();
            }
        }

        public async Task<List<ParamViewModel>> GetSettingsByModule(string clientId_, string moduleName_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                var sql = $"SELECT * FROM `param` WHERE `module_name` = @moduleName_";
                // The module name is bound as a parameter, not spliced into the string, so any
                // module name is matched literally.
                return (await clientDb.QueryAsync<ParamEntity>(sql, new { moduleName_ })).Select(r => r.ToViewModel()).ToList();
            } 
        }

        public async Task<ParamViewModel> GetSetting(string clientId_, string moduleName_, string paramName_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                var sql = $"SELECT * FROM `param` WHERE `module_name` = @moduleName_ AND `name` = @paramName_";
                // QueryFirstOrDefaultAsync yields null when no row matches, and that null is what
                // ToViewModel receives.
                return (await clientDb.QueryFirstOrDefaultAsync<ParamEntity>(sql, new { moduleName_, paramName_ })).ToViewModel();
            }
        }
        public async Task<string> GetSettingValue(string clientId_, string moduleName_, string paramName_, string default_ = "")
        {
            var s = await GetSetting(clientId_, moduleName_, paramName_);
            // Falls back to default_ both when no setting comes back and when one exists with a
            // null value. An empty string value is returned as is.
            if (s == null)
                return default_;
            return s.value ?? default_;
        }
    }
}
