/*
 * Saves edits to one user in a client database and loads an unpaged user list for internal
 * callers. EditUser turns the edit model into an entity and binds each column as a Dapper
 * parameter. It adds the password column only when a non-blank password arrives. GetUsersInternal
 * reuses the paged user query with no page limit, with disabled and system users included.
 */
using MySqlConnector;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WebPortal.Types;
using Dapper;
using Microsoft.Extensions.Logging;

namespace WebPortal.Services
{
    /// <summary>
    /// ApiService contains the core functionality that's available
    /// to our application.
    /// </summary>
    public partial class ApiService
    {
        #region User Methods
        public async Task<UserViewModel> EditUser(string clientId_, UserEditModel model_)
        {
            StringBuilder sb = new StringBuilder(@"
UPDATE `user` SET
    `enabled` = @enabled,
    `user_code` = @code,
    `user_fname` = @firstName,
    `user_lname` = @lastName,
    `full_name` = @fullName,
    `username` = @username,
    `action_name` = @homePage,
    `permissions` = @permissions
");
            using (MySqlConnection clientDb = apidb.Client(clientId_))
            {
                WebPortalUser entity = model_.ToEntity();

                DynamicParameters p = new DynamicParameters();
                p.Add("@enabled", entity.enabled);
                p.Add("@code", entity.user_code);
                p.Add("@firstName", entity.user_fname);
                p.Add("@lastName", entity.user_lname);
                p.Add("@fullName", entity.full_name);
                p.Add("@username", entity.username);
                p.Add("@homePage", entity.action_name);
                p.Add("@permissions", entity.acl);

                // A null, empty or whitespace-only password leaves the stored password untouched,
                // so an edit can omit it; otherwise the text is hashed before it is bound.
                if (string.IsNullOrEmpty(entity.password?.Trim()) == false)
                {
                    sb.AppendLine(", `password` = @password");
                    p.Add("@password", PasswordHash.HashPassword(entity.password));
                }

                // The WHERE clause goes after the optional password assignment so the SET list
                // stays together; the id filter limits the update to that one user.
                sb.AppendLine("WHERE `user_id` = @id");
                p.Add("@id", entity.user_id);

                // Returns the entity's view model when the driver reports at least one affected
                // row, and null otherwise, for example when no user has that id.
                return await clientDb.ExecuteAsync(sb.ToString(), p) > 0 ? entity.ToViewModel() : null;
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        ///     Note: used by interop; no paging or filtering
        /// </summary>
        private async Task<List<UserViewModel>> GetUsersInternal(string clientId_)
        {
            SyncfusionGridReqModel reqModel = new SyncfusionGridReqModel
            {
                Take = -1, // -1 to get all rows
                Params = new Dictionary<string, object>
                {
                    ["ShowDisabled"] = 1,
                    ["ShowSystem"] = 1
                }
            };

            // Only the Result rows are kept; the paging count and skip from the paged response are
            // dropped.
            return (await PagedGetUsers(clientId_, reqModel)).Result.ToList();
        }
        #endregion
    }
}
