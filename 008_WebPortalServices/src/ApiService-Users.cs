/*
 * Lists, fetches and adds rows of the client's user table, returning results as UserViewModel. The
 * paged list hides the WpSysAdmin account and disabled users unless the grid asks for them. It
 * maps grid field names to column names for search and sort, and clears each password before
 * mapping. AddUser hashes the password before the insert and turns a duplicate-key failure into
 * WP2ObjectExistsException.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using WebPortal.Types;
using System.Linq;
using MySqlConnector;
using System.Data;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        
        public async Task<PagedResponse<UserViewModel>> PagedGetUsers(string clientId_, SyncfusionGridReqModel model_)
        {
            var sql = new StringBuilder(@"
SELECT *
FROM `user`
WHERE 1=1
");
            var parm = new DynamicParameters();

            // This parameter is added every time, even when the filter below is not appended.
            parm.Add("@Wp2SysAdmin", "WpSysAdmin");
            // Only a ShowSystem value of exactly 1 shows the WpSysAdmin account. A missing value,
            // or a value such as 0 or 2, appends the exclusion.
            var (showSystem, found) = model_.GetParam<int>("ShowSystem");
            if (!found || showSystem != 1)
            {
                sql.AppendLine("AND `user_code` != @Wp2SysAdmin");
            }

            var (showDisabled, found2) = model_.GetParam<int>("ShowDisabled");
            // Likewise, disabled users are shown only when ShowDisabled equals 1.
            if (!found2 || showDisabled != 1)
            {
                sql.AppendLine("AND `enabled` = 1");
            }

            // Grid columns are named after UserViewModel members, while the table uses
            // user_-prefixed and other column names. Search and sort therefore translate each name
            // and return null for anything else.
            Details.ApplySearch(model_, sql, parm, field =>
            {
                switch (field)
                {
                    case nameof(UserViewModel.code): return new[] { "user_code" };
                    case nameof(UserViewModel.firstName): return new[] { "user_fname" };
                    case nameof(UserViewModel.lastName): return new[] { "user_lname" };
                    case nameof(UserViewModel.username): return new[] { "username" };
                }
                return null;
            });

            Details.ApplySort(model_, sql, field =>
            {
                switch (field)
                {
                    case nameof(UserViewModel.code):
                        return "user_code";
                    case nameof(UserViewModel.firstName):
                        return "user_fname";
                    case nameof(UserViewModel.lastName):
                        return "user_lname";
                    case nameof(UserViewModel.username):
                        return "username";
                }
                return null;
            });

            using (var clientDb = apidb.Client(clientId_))
            {
                var (count, rows) = await clientDb.QueryAsync_WithRowCount<WebPortalUser>(sql, parm, model_);

                return new PagedResponse<UserViewModel>()
                {
                    Result = rows.Select(r => { r.password = null; r.acl = (WebPortalUser.eACL)r.Permissions.Serialize(); return r; }).Select(r => r.ToViewModel()).ToArray(),
                    Count = count,
                    Skip = model_.Skip
                };
            }
        }

        
        public async Task<UserViewModel> GetUserById(string clientId_, string model_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                // Looks up the user by the key Dapper.Contrib finds on WebPortalUser, passed as a
                // string. A missing user passes null to ToViewModel.
                return (await clientDb.GetAsync<WebPortalUser>(model_)).ToViewModel();
            }
        }

        public async Task<UserViewModel> GetUserByCode(string clientId_, string model_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                return (await clientDb.QueryFirstOrDefaultAsync<WebPortalUser>("SELECT * FROM `user` WHERE `user_code` = @code", new
                {
                    code = model_
                })).ToViewModel();
            }
        }

        public async Task<UserViewModel> AddUser(string clientId_, UserAddModel model_)
        {
            try
            {
                using (var clientDb = apidb.Client(clientId_))
                {
                    var entity = model_.ToEntity();
                    // The plain password on the entity is replaced by its hash before the insert,
                    // so only the hash is written.
                    entity.password = PasswordHash.HashPassword(entity.password);
                    // The generated key is copied onto the entity so the entity mapped below
                    // carries the new user_id.
                    entity.user_id = await clientDb.InsertAsync(entity);
                    return entity.ToViewModel();
                }
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // Only a duplicate-key error is translated; other MySqlExceptions propagate
                // unchanged. The message names both username and code because the error does not
                // say which unique value clashed.
                throw new WP2ObjectExistsException($"User with username '{model_.username}' and/or code '{model_.code}' already exists.");
            }
        }
    }
}
