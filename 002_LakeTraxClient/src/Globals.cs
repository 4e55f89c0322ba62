/*
 * Holds the app's fixed settings. Every service endpoint address is built from one base address.
 * It also keeps the web links, the retry count and interval, and the data and log locations under
 * the user's roaming application data folder. Two helpers write text to the "AppLog" logging
 * category. A private reader gets the stored user name from the config XML in the data folder.
 */
using System;
using System.Linq;

namespace LakeTraxClient
{
    public static class Globals
    {
        #region Methods
        
        private static string serviceBaseAddress
        {
            get
            {
                // Enable IIS Default Website and specify browse path - i.e. http://localhost
                return "http://localhost/MelnoVik";
            }
        }

        public static string SecurityServiceAddress
        {
            get
            {
                string address;

                // Local and dev hosts keep plain http; any other base address is switched to https
                // for this one service only.
                if ((serviceBaseAddress.Contains("localhost") == true) || (serviceBaseAddress.Contains("devservices") == true))
                {
                    address = System.IO.Path.Combine(serviceBaseAddress, "SecurityService.svc").Replace(@"\", @"/");
                }
                else
                {
                    // Only the first "http:" scheme matters here. A base already starting with
                    // "https:" would become "httpss:", since "https:" contains "http:".
                    address = System.IO.Path.Combine(serviceBaseAddress.Replace("http:", "https:"), "SecurityService.svc").Replace(@"\", @"/");
                }

                return address;
            }
        }

        public static string TripUploadServiceAddress
        {
            get
            {
                string address = System.IO.Path.Combine(serviceBaseAddress, "TripFileUpload.svc").Replace(@"\", @"/");
                return address;
            }
        }
        
        public static string SilverlightQueryServiceAddress
        {
            get
            {
                string address = System.IO.Path.Combine(serviceBaseAddress, "SilverlightQueryService.svc").Replace(@"\", @"/");
                return address;
            }
        }

        public static string WelmelioServiceAddress
        {
            get
            {
                string address = System.IO.Path.Combine(serviceBaseAddress, "WelmelioService.svc").Replace(@"\", @"/");
                return address;
            }
        }

        public static string LakeTraxURL
        {
            get
            {
                return "https://store.example";
            }
        }

        public static string InsightGenesisFAQURL
        {
            get
            {
                return "https://store.example/faq";
            }
        }

        public static string InsightGenesisCreateAccountURL
        {
            get
            {
                return "https://store.example/purchase";
            }
        }

        /// <summary>
        /// Together with <see cref="ServiceCallRetryInterval"/> this allows 60 retries spaced 30
        /// seconds apart, about 30 minutes of retrying in all.
        /// </summary>
        public static int ServiceCallRetryCount
        {
            get 
            {
                return 60;
            }
        }

        public static int ServiceCallRetryInterval
        {
            get
            {
                // This value is in milliseconds. 30000 ms is the 30 seconds between retries.
                return 30000;
            }
        }

        public static string AppDataFolderLocation
        {
            get 
            {
                // On a typical Windows profile this resolves to %APPDATA%\Insight
                // Genesis\Data\LakeTrax. Startup deletes .zip files from this folder, and the
                // config XML is read from it.
                return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Insight Genesis", "Data", "LakeTrax");
            }
        }

        public static string AppDataLoggingFolderLocation
        {
            get
            {
                // This returns a file path, not a folder. Startup takes its parent directory to
                // create the LogFiles folder, then opens this file as the trace log.
                return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Insight Genesis", "LogFiles", "LakeTraxAppLog.log");
            }
        }

        public static void LogClientErrorLocal(Exception ex)
        {
            // Throws if ex is null; an exception that was never thrown has no StackTrace and is
            // logged with an empty one.
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("Exception: " + ex.Message + "\r\nStack Trace: " + ex.StackTrace, "AppLog");
        }

        public static void LogMessage(string message)
        {
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(message, "AppLog");
        }

        private static string LoadUsername()
        {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                var filePath = System.IO.Path.Combine(AppDataFolderLocation, "LakeTraxConfig.xml");

                // Check path exists
                if (System.IO.File.Exists(filePath) == true)
                {
                    // Load file
                    doc.Load(filePath);

                    // Read user name
                    System.Xml.XmlNode userSettingsNode = doc.SelectSingleNode("LakeTraxUploadUtilitySettings/UserSettings");
                    // If the UserSettings node or its UserName attribute is missing, this line
                    // throws a NullReferenceException. The catch below logs it and returns an
                    // empty string.
                    return userSettingsNode.Attributes["UserName"].Value;
                }
                else
                {
                    // A missing config file is not an error. The method returns an empty user name
                    // without logging anything.
                    return "";
                }
            }
            catch (Exception ex)
            {
                Globals.LogClientErrorLocal(ex);
                // Any failure to load or parse the XML also ends here. Callers get an empty string
                // in place of an exception.
                return "";
            }
        }
        #endregion
   }
}
