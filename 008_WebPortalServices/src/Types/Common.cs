/*
 * Shared request, response and helper types of the web services. Grid requests carry paging,
 * search, sort and free-form parameters, and QueryAsync_WithRowCount turns a caller's SELECT into
 * one page of rows plus the total match count in a single batch. Alongside these are claim readers
 * for the signed-in user, a salted password hash, a hash-based folder layout for report files, and
 * the lookup of a record-number prefix in module settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace WebPortal.Types
{
    /// <summary>
    /// Wraps a payload for the client; Success stays true unless set otherwise, as
    /// UnableToFetchData does.
    /// </summary>
    public class ApiResponse<T>
    {
        public ApiResponse(T data_) { Data = data_; }
        public T Data { get; set; }
        public bool Success { get; set; } = true;
    }

    public static class Api
    {
        /// <summary>A failed response; a save's response holds one error, as its callers only check for errors.</summary>
        public static ApiResponse<T> UnableToFetchData<T>() where T : new()
        {
            // T needs a parameterless constructor so that a failed response still carries an
            // empty, non-null payload. Types other than InsertOrUpdateResp get nothing filled in.
            var data = new T();
            (data as InsertOrUpdateResp)?.Values.Add(new SaveUpdateError { ErrorCode = (int)GeneralErrorCode.Exception, ErrorText = "Unable to save the data" });
            return new ApiResponse<T>(data) { Success = false };
        }
    }

    public class PagedResponse<T>
    {
        public T[] Result { get; set; }
        public int Count { get; set; }
        public int Skip { get; set; }
    }

    public class SaveUpdateError
    {
        public int ErrorCode { get; set; }
        public string FieldName { get; set; }
        public string ErrorText { get; set; }
    }

    public class InsertOrUpdateResp
    {
        public List<SaveUpdateError> Values { get; set; } = new List<SaveUpdateError>();
    }

    public static class WP2Error
    {
        public const int SaveError = 2;
    }

    public enum GeneralErrorCode { Exception = 1 }

    public class MessagePostResp
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class ApiProblemDetails
    {
        public int Status { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
    }

    public class WP2Exception : Exception { public WP2Exception(string message_) : base(message_) { } }
    public class WP2ObjectExistsException : WP2Exception { public WP2ObjectExistsException(string message_) : base(message_) { } }
    public class WP2OrderSaveException : WP2Exception { public WP2OrderSaveException(string message_) : base(message_) { } }
    public class WP2CollectSampleException : WP2Exception { public WP2CollectSampleException(string message_) : base(message_) { } }

    public class ApiProblemDetailsException : Exception
    {
        public ApiProblemDetailsException(ApiProblemDetails details_) : base(details_.Detail) { Details = details_; }
        public ApiProblemDetails Details { get; }
    }

    public class SyncfusionGridReqModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public SearchModel[] Search { get; set; }
        public SortModel[] Sorted { get; set; }
        public Dictionary<string, object> Params { get; set; }

        public class SortModel
        {
            public string Name { get; set; }
            public string Direction { get; set; }
        }

        public class SearchModel
        {
            public string[] Fields { get; set; }
            public string Key { get; set; }
            public bool isEqual { get; set; }
            public bool isStartsWith { get; set; }
            public bool isEndsWith { get; set; }
        }

        /// <summary>
        /// Returns a grid parameter converted to T and whether it was found. A null Params, a
        /// missing key or a value that is not IConvertible yields (default_, false). A long 2 asked
        /// for as int gives (2, true), while a present value that cannot be converted, such as
        /// "abc" asked for as int, makes Convert.ChangeType throw.
        /// </summary>
        public (T value, bool found) GetParam<T>(string key_, T default_ = default)
        {
            if (Params != null && Params.TryGetValue(key_, out var v) && v is IConvertible)
                return ((T)Convert.ChangeType(v, typeof(T)), true);
            return (default_, false);
        }
    }

    public class InboxReqModel : SyncfusionGridReqModel { }
    public class VisitListReqModel : SyncfusionGridReqModel { }

    public class PatientLookupReqModel : SyncfusionGridReqModel
    {
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string initial { get; set; }
        public string gender { get; set; }
        public string mrn { get; set; }
        public string ssn { get; set; }
        public DateTime? dob { get; set; }
    }

    public static class Extensions
    {
        /// <summary>
        /// Anchored at the start and case-insensitive, so only a leading SELECT matches, never one
        /// inside a subquery.
        /// </summary>
        private static readonly Regex firstSelect = new Regex(@"^\s*SELECT\b", RegexOptions.IgnoreCase);

        /// <summary>The page of rows the grid asks for (Skip/Take; Take &lt;= 0 = every row) and the count of all matching rows.</summary>
        public static async Task<(int, List<T>)> QueryAsync_WithRowCount<T>(this MySqlConnection db_, StringBuilder sql_,
            DynamicParameters param_, SyncfusionGridReqModel grid_)
        {
            // Trailing whitespace and then trailing semicolons are cut so that LIMIT and the
            // second statement can be appended. SQL_CALC_FOUND_ROWS makes MySQL keep the count of
            // rows matched before LIMIT. Text that does not begin with SELECT is left as it is.
            var sql = firstSelect.Replace(sql_.ToString().TrimEnd().TrimEnd(';'), "SELECT SQL_CALC_FOUND_ROWS", 1);
            if (grid_.Take > 0)
            {
                // Skip is clamped at 0. The paging values are added as parameters to the caller's
                // param_, which this call therefore changes. With Skip 20 and Take 10 over 57
                // matches, rows 21 to 30 come back with a count of 57.
                sql += "\nLIMIT @rowCountSkip, @rowCountTake";
                param_.Add("@rowCountSkip", Math.Max(grid_.Skip, 0));
                param_.Add("@rowCountTake", grid_.Take);
            }
            // Both statements run in one batch on the same connection, which FOUND_ROWS needs in
            // order to report the previous query's count.
            using var multi = await db_.QueryMultipleAsync(sql + ";\nSELECT FOUND_ROWS();", param_);
            var rows = (await multi.ReadAsync<T>()).AsList();
            return ((int)await multi.ReadSingleAsync<long>(), rows);
        }

        /// <summary>
        /// True for null, for blank text, or for "&lt;AUTO&gt;" in any letter case with surrounding
        /// spaces.
        /// </summary>
        public static bool IsEmptyOrAutoRn(this string rn_)
            => string.IsNullOrWhiteSpace(rn_) || string.Equals(rn_.Trim(), "<AUTO>", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each reader returns null when the user is null or lacks the claim.
        /// </summary>
        public static string GetClientId(this ClaimsPrincipal user_) => user_?.FindFirst("client_id")?.Value;
        public static string GetUserId(this ClaimsPrincipal user_) => user_?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        public static string GetPhysicianId(this ClaimsPrincipal user_) => user_?.FindFirst("physician_id")?.Value;
    }

    /// <summary>Salted PBKDF2 hash: "iterations.salt.hash" (Base64).</summary>
    public static class PasswordHash
    {
        public static string HashPassword(string password_)
        {
            // A fresh random 16-byte salt per call means hashing the same password twice gives
            // different strings.
            var salt = RandomNumberGenerator.GetBytes(16);
            // A null password is hashed as the empty string. The result is 100000 rounds of PBKDF2
            // with SHA-256, giving a 32-byte hash, and the round count is written into the result
            // before the salt and hash.
            var hash = Rfc2898DeriveBytes.Pbkdf2(password_ ?? string.Empty, salt, 100000, HashAlgorithmName.SHA256, 32);
            return $"100000.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
        }
    }

    /// <summary>Spreads report files over sub-folders named from a hash of the file's name.</summary>
    public static class UniformFileNameHash
    {
        public static string StablePathFrom(string folder_, string name_)
        {
            // Convert.ToHexString gives the SHA-256 digest as uppercase hex; a null name hashes as
            // the empty string.
            var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name_ ?? string.Empty)));
            // The first two and the next two hex digits pick two folder levels, so names spread
            // over up to 256 × 256 folders and the same name always maps to the same folder. The
            // file name itself is not appended.
            return Path.Combine(folder_, hex.Substring(0, 2), hex.Substring(2, 2));
        }
    }

    public class SampleReportRespModel
    {
        public byte[] file_data { get; set; }
    }

    public class AutoNumberResp
    {
        public string Value { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Setting names match regardless of letter case, and the first match wins. A null list, a
    /// missing setting or a null value all give the empty prefix.
    /// </summary>
    public static class AutoNumber
    {
        /// <summary>The prefix the settings give for a kind of record number (setting named after the key), or none.</summary>
        public static string AutoSelectType(List<ParamViewModel> settings_, string key_)
            => settings_?.Find(s => string.Equals(s.name, key_, StringComparison.OrdinalIgnoreCase))?.value ?? string.Empty;
    }
}
