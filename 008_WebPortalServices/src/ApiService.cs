using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json;
using WebPortal.Types;
using xLab.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// When a test is selected for downloading from the .. _Download function, this function
        /// is called.
        /// This will return the PDF bytes for that sample/test from the server for the Client forms.
        /// This will be displayed in the client's BROWSER/PDF Viewer.
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="sid_"></param>
        /// <param name="user_"></param>
        /// <returns></returns>
        public async Task<SampleReportRespModel> ReadSampleReportFileAsync(string clientId_, 
            string sid_, ClaimsPrincipal user_)
        {
            /*
             * The sample rowNum will be used as sample identifier
             */
           
            var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TorsaLor", "lfs", "wppr");
            /*
             * The fileName is in the format of:    {rowNum}.pdf
             */
            var fileName = sid_ + ".pdf";
            // The file name comes from sid_, placed in a subfolder derived from dest and sid_.
            var fileToFind = Path.Combine(UniformFileNameHash.StablePathFrom(dest, sid_), fileName);
            log.LogDebug($"   >>> ReadSampleReportFileAsync(): looking up {fileToFind}");
            // Both paths are resolved to full form first, so a sid_ with ".." or separators that
            // lands outside dest returns null before any database call.
            if (!IsInsideFolder(dest, fileToFind))
            {
                log.LogWarning($"   >>> ReadSampleReportFileAsync(): {fileToFind} is outside {dest}");
                return null;
            }
            SampleReportRespModel report = null;
            using (var xlabDb = apidb.xLab)
            {
               // LOAD_FILE runs on the database server, so the path is read from that server's
               // file system, and it yields NULL when the file cannot be read.
               report = await xlabDb.QueryFirstAsync<SampleReportRespModel>(
                    "SELECT LOAD_FILE(@fileName) AS file_data",
                    new
                    {
                        fileName = fileToFind
                    });
            }
            
            // The reviewed flag is set only when file data actually came back.
            if (report?.file_data != null)
                await UpdateSampleReviewed(clientId_, sid_, user_);
            
            return report;
        }
        
        private static bool IsInsideFolder(string folder_, string path_)
        {
            // The trailing separator keeps sibling folders out: base "/x/wppr/" does not prefix
            // "/x/wppr2/a.pdf", but bare "/x/wppr" would.
            var baseDir = Path.GetFullPath(folder_)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Ordinal comparison is case-sensitive, so a path differing only in letter case counts
            // as outside.
            return Path.GetFullPath(path_).StartsWith(baseDir, StringComparison.Ordinal);
        }

        /// <summary>
        /// Once the report has been accessed, the sample.reviewed flag will be 
        /// set to TRUE and the 'dt_reviewed' will be set to the current datetime.
        /// </summary>
        /// <param name="clientId_"></param>
        /// <param name="sid_"></param>
        /// <param name="user_"></param>
        /// <returns></returns>
        public async Task UpdateSampleReviewed(string clientId_, string sid_, ClaimsPrincipal user_)
        {
            var physId = user_.GetPhysicianId();
            var clientDb = apidb.Client(clientId_);
            try
            {
                var sql = @"
UPDATE `sample`
SET
    `reviewed` = TRUE,
    `dt_reviewed` = @review_date
WHERE 1=1
    AND `sample_id` = @sid
    /*AND `ordering_provider` = @physId*/;
";  
                // Matches on sample_id alone, so every sample row with that id is marked reviewed
                // with the server's local time.
                await clientDb.QueryAsync(sql, new
                {
                    sid = sid_,
                    review_date = DateTime.Now,
                    physId = physId
                });
            }
            finally
            {
                if (clientDb != null)
                    clientDb.Dispose();
            }
        }
        
    }
}
