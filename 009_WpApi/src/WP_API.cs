/*
 * Sends JSON commands to a web portal over HTTP and turns each reply into an ApiResult of success
 * flag and error text. SendClientResults serializes any object and posts it to "patient/refresh"
 * under the given base address; IsServerOnLine posts a Version routine to "version". Each call
 * builds and disposes its own HttpClient, so no connection state is shared between calls. Any
 * exception, a timeout included, is caught and returned as a failed result instead of being
 * thrown. The two enums give numeric codes that match the "command" field of the sample payloads.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/*
● PatientResults
------------------
{
  "command": 1,
  "patientId": "35eac715-e875-4954-b1d6-b114009e50d2",
  "dob": "1975-12-01",
  "gender": "M",
  "data01": [ { "hrcp49": { "newValue": "67" }} ],  // new data exists
  "data02": [ { "hrcp49": { "newValue": "78" }} ],
  "data04": [],   
  "data05": []
}

{
  "title": "Failed",
  "detail": "Failed to insert or update Patient N Id=LM3753YJ604"
}

*/
namespace WpApi
{
    public class ApiResult
    {
        /// <summary>
        /// True only when the portal accepted the request, or when the version reply reported
        /// success.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Null on success; otherwise holds the portal's title and detail, or the exception text.
        /// </summary>
        public string Error { get; set; }
    }

    public class WebApiClient
    {
        public static async Task<ApiResult> SendClientResults(object data_, string baseAddress, int timeoutSec = 2)
        {
            try
            {
                using (var http = new HttpClient
                {
                    BaseAddress = new Uri(baseAddress),
                    Timeout = TimeSpan.FromSeconds(timeoutSec),
                })
                {
                    var resp = await http.PostAsync("patient/refresh", new StringContent(JsonConvert.SerializeObject(data_), Encoding.UTF8, "application/json"));
                    // Any 2xx status counts as success and the body is not read.
                    if (resp.IsSuccessStatusCode)
                    {
                        return new ApiResult { Success = true };
                    }

                    using (var sr = new StreamReader(await resp.Content.ReadAsStreamAsync()))
                    {
                        using (var jsonTextReader = new JsonTextReader(sr))
                        {
                            // An empty or non-JSON error body throws here, and the catch below
                            // then reports it as a connection failure.
                            var jsonObject = new JsonSerializer().Deserialize<JToken>(jsonTextReader);
                            // With the sample error body this yields "Failed Failed to insert or
                            // update …"; a missing field becomes an empty string around the space.
                            return new ApiResult
                            {
                                Success = false,
                                Error = $"{jsonObject.Value<string>("title")} {jsonObject.Value<string>("detail")}",
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new ApiResult { Success = false, Error = "Failed to connect to the Web Poral Client. Exception: " + ex.Message };
            }
        }

        #region Non-Core Tests

        //● Version(optional command)
        //------------------------------
        //{
        //    "command": 0,
        //    "routine": "Version",
        //    "active": true
        //}
        //
        //Response
        //{
        //    "routine": "Version",
        //    "message": "Port# 4958, Version: 1.4.0 2019-01-31, Status: True",
        //    "success": true
        //}
        public static async Task<ApiResult> IsServerOnLine(string baseAddress)
        {
            // Serializes to {"routine":"Version"}; the command and active fields in the sample
            // above are not sent.
            var versionCmd = new { routine = "Version" };
            try
            {
                using (var http = new HttpClient
                {
                    BaseAddress = new Uri(baseAddress),
                    Timeout = TimeSpan.FromSeconds(5),
                })
                {
                    // The status code is not checked; the reply body alone decides the result.
                    var resp = await http.PostAsync("version", new StringContent(JsonConvert.SerializeObject(versionCmd), Encoding.UTF8, "application/json"));
                    using (var sr = new StreamReader(await resp.Content.ReadAsStreamAsync()))
                    {
                        using (var jsonTextReader = new JsonTextReader(sr))
                        {
                            var jsonObject = new JsonSerializer().Deserialize<JToken>(jsonTextReader);
                            // The portal's message, such as its port and version line, is returned
                            // in Error even when success is true.
                            return new ApiResult { Success = jsonObject.Value<bool>("success"), Error = jsonObject.Value<string>("message") };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new ApiResult { Success = false, Error = "Failed to connect to the Web Poral Client. Exception: " + ex.Message };
            }
        }

        #endregion
    }

    public enum WebPortalCommand : int
    {
        /// <summary>
        /// Matches "command": 0 in the Version sample.
        /// </summary>
        None = 0,
        /// <summary>
        /// Matches "command": 1 in the PatientResults sample.
        /// </summary>
        PatientResults = 1,
    }

    public enum WebPortalReportStatus : int
    {
        None,
        Locked,
        RaceContition,
        NoData,
        Error,
        Ok,
    }
}
