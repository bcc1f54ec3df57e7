/*
 * Dumps raw payloads for debugging. CheckDumpRegex uses the DumpFileRegex setting to decide
 * whether a payload should be dumped, and DumpRawDebugToFile writes it to Azure blob storage using
 * the DumpFileRegexConnectionString setting. Both methods catch exceptions and log them instead of
 * passing them on.
 */
using log4net;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System;
using System.Text.RegularExpressions;

namespace LocalSignatures.Classes
{
    public static class LogDebug
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(LogDebug));

        /// <summary>
        /// True only when a non-empty pattern is configured and matches somewhere in strData. The
        /// pattern is not anchored, so "abc" matches inside "xxabcxx". An empty setting turns
        /// dumping off, and an invalid pattern or null data is caught and gives false.
        /// </summary>
        public static bool CheckDumpRegex(string strData)
        {
            bool bDump = false;

            try
            {
                string strDumpRegEx = Settings.GetDumpRegex();

                if (strDumpRegEx != "")
                {
                    if (Regex.Match(strData, strDumpRegEx, RegexOptions.None).Success)
                    {
                        bDump = true;
                    }
                }

            }
            catch (Exception ex)
            {
                m_log.Fatal("CheckDumpRegex:Exception(1):" + ex.Message);
                m_log.Info(ex.StackTrace.ToString ());
                return false;
            }
            return bDump;
        }

        /// <summary>
        /// Uploads the raw payload as a text blob named tenant\sender\date\source.txt in the
        /// "debugfile" container. Failures are only logged, so a dump never interrupts the caller.
        /// </summary>
        public static void DumpRawDebugToFile(string strJSON, string strTennant, string strFrom, string strSource)
        {
            try
            {
                DateTime objTime = DateTime.UtcNow;
                String year = objTime.Year.ToString();
                String month = objTime.Month.ToString();
                String day = objTime.Day.ToString();
                // Month and day are not zero-padded, so month 3, day 7 yields a folder part ending
                // in "-3-7".
                String strDate = year + "-" + month + "-" + day;

                var strConn = Settings.DumpRegexConnectionString();

                // An unparsable connection string fails here and ends in the catch below, where
                // only a warning is logged.
                CloudStorageAccount account = CloudStorageAccount.Parse(strConn);

                var blobClient = account.CreateCloudBlobClient();

                CloudBlobContainer objContainer = blobClient.GetContainerReference("debugfile");
                // Create the container
                objContainer.CreateIfNotExist();

                m_log.Debug("RAW Content dumping:Source=" + strSource);

                // Each part goes into the blob name unescaped, so a separator inside the tenant or
                // sender adds extra path levels.
                string strPath = strTennant + "\\" + strFrom + "\\" + strDate + "\\" + strSource + ".txt";
                CloudBlob blob = objContainer.GetBlockBlobReference(strPath);
                blob.UploadText(strJSON);
                m_log.Info("Writing log file:" + strPath);

                m_log.Debug("RAW Content dump:Source=" + strSource + ": Path=" + strPath);
            }
            catch (Exception ex)
            {
                m_log.Warn("AgentFactory-Failed to write debug file");
                m_log.Warn(ex.StackTrace);
            }

        }
    }
}
