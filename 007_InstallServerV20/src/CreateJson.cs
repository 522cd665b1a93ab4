/*
 * Builds JSON settings files from default templates stored as resource strings, and reads settings
 * files back to pull values out. Every method reads or writes the one static `appsettings` token,
 * so it holds whichever document was loaded or built last. The getters `GetHttpsPort` and
 * `LorvoLixToDictionary` only work after `Read` or a create method has loaded a document with the
 * matching section. The create methods report failure through `JsonError` and a false return.
 * `Read` does not catch exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using xEngine.Framework;

namespace InstallServerV20
{
    public class CreateJson
    {
        /// <summary>
        /// Cleared at the start of each create call and set to the exception message when that call
        /// fails.
        /// </summary>
        public static string JsonError;
        /// <summary>
        /// Shared by all methods. Each create or read call replaces it, so a later getter sees only
        /// the most recent document.
        /// </summary>
        public static JToken appsettings;
        public static bool CreateProductionJson(string OutputPath_ , string HttpsPort_ , string ApiServer_ , string Certificate_, string EncryptedPassword = "" , bool fWritePassword = false)
        {
            try
            {
                JsonError = string.Empty;

                using (StringReader reader = new StringReader(Properties.Resources.appsettingsdefault))
                {
                    using (JsonTextReader jsonTextReader = new JsonTextReader(reader))
                    {
                        // The template is parsed fresh on every call, so edits from an earlier
                        // call never carry over.
                        appsettings = new JsonSerializer().Deserialize<JToken>(jsonTextReader);

                        //Change settings
                        if (!string.IsNullOrWhiteSpace(HttpsPort_))
                        {
                            appsettings["Kestrel"]["EndPoints"]["Https"]["Url"] = "https://+:" + HttpsPort_;
                        }

                        if (!string.IsNullOrWhiteSpace(Certificate_))
                        {
                            // The path is relative to the application's working directory. A
                            // certificate name of "server.pfx" gives "../data/server.pfx".
                            appsettings["Kestrel"]["EndPoints"]["Https"]["Certificate"]["Path"] = "../data/" + Certificate_;
                        }

                        if (fWritePassword)
                        {
                            // The password is written only when `fWritePassword` is set, so an
                            // empty password can still be written on purpose. A null value is
                            // stored as an empty string.
                            appsettings["Kestrel"]["EndPoints"]["Https"]["Certificate"]["Password"] = EncryptedPassword == null ? "" : EncryptedPassword;
                        }

                        if (!string.IsNullOrWhiteSpace(ApiServer_))
                        {
                            // One server value is copied into all three database entries. A blank
                            // value leaves the template defaults in place.
                            appsettings["ApiDb"]["portal"]["server"] = ApiServer_;
                            appsettings["ApiDb"]["xlab"]["server"] = ApiServer_;
                            appsettings["ApiDb"]["client_prefix"]["server"] = ApiServer_;
                        }

                        //Write file
                        if (File.Exists(OutputPath_))
                        {
                            File.Delete(OutputPath_);
                        }

                        // The existing file is deleted first and the JSON is written indented. An
                        // I/O error at either step is reported through `JsonError`.
                        File.WriteAllText(OutputPath_, JsonConvert.SerializeObject(appsettings,Formatting.Indented));

                    }
                }
            }
            catch (Exception ex)
            {
                JsonError = ex.Message;
                return false;
            }

            return true;
        }


        public static bool CreateLorvoLixSettings(string OutputPath_ , string port)
        {
            try
            {
                JsonError = string.Empty;

                using (StringReader reader = new StringReader(Properties.Resources.wpdssettingdefault))
                {
                    using (JsonTextReader jsonTextReader = new JsonTextReader(reader))
                    {
                        appsettings = new JsonSerializer().Deserialize<JToken>(jsonTextReader);

                        //Change settings
                        appsettings["LORVOLIX"]["port_number"] = port;
                        
                        //Write file
                        File.WriteAllText(OutputPath_, JsonConvert.SerializeObject(appsettings,Formatting.Indented));

                    }
                }
            }
            catch (Exception ex)
            {
                JsonError = ex.Message;
                return false;
            }

            return true;
        }


        public static void Read(string path)
        {
            using (StringReader reader = new StringReader(File.ReadAllText(path)))
            {
                using (JsonTextReader jsonTextReader = new JsonTextReader(reader))
                {
                    // This replaces the shared document. Errors such as a missing file or invalid
                    // JSON reach the caller.
                    appsettings = new JsonSerializer().Deserialize<JToken>(jsonTextReader);
                    return;
                }
            }
        }

        public static string GetHttpsPort()
        {
            return ((string)appsettings["Kestrel"]["EndPoints"]["Https"]["Url"]).Split(':')[2];
        }

        public static xParamDictionary LorvoLixToDictionary()
        {
            // Reads five keys from the `LORVOLIX` section of the loaded document, for example
            // after `Read` on a file produced by `CreateLorvoLixSettings`. Each value is converted
            // to a string before it is added.
            xParamDictionary Output = new xParamDictionary();
            Output.Add("port_number",       (string)appsettings["LORVOLIX"]["port_number"]);
            Output.Add("connection_limit",  (string)appsettings["LORVOLIX"]["connection_limit"]);
            Output.Add("report_period",     (string)appsettings["LORVOLIX"]["report_period"]);
            Output.Add("use_tls",           (string)appsettings["LORVOLIX"]["use_tls"]);
            Output.Add("log_level",         (string)appsettings["LORVOLIX"]["log_level"]);
            return Output;
        }

    }
}
