/*
 * Caches Base64 signature images in a process-wide concurrent dictionary and copies them to SQL
 * Server through stored procedures. Each image is keyed by customer and content hash. AddImage
 * stores an image locally and, unless the host is an Exchange server, writes it to the database on
 * a new thread. GetImageData reads the cache first and falls back to GetSQLData, caching any
 * non-empty result. Errors are logged rather than thrown, so callers get an empty string on a miss
 * or failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;


namespace LocalSignatures.Classes
{
    public static class LocalSignatureImageLibrary
    {
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(LocalSignatureImageLibrary));
        static ConcurrentDictionary<string, string> m_imgHash =new ConcurrentDictionary<string, string>();
        public static string AddImage(int iCustID, string strImgBase64, string strEXT)
        {
            // The key is "<custId>_<hash>.<ext>", e.g. customer 12 and "png" gives "12_<64 hex>.png";
            // the SHA-256 hash is computed from the Base64 text, so identical images for one
            // customer share a key and different ones don't.
            string strHash;
            using (var objSha = System.Security.Cryptography.SHA256.Create())
                strHash = BitConverter.ToString(objSha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(strImgBase64))).Replace("-", "") + "." + strEXT;
            strHash = iCustID.ToString() + "_" + strHash;
            try
            {
                // TryAdd fails when this customer already stored the same image, so no second
                // database write happens. The same key is still returned, and it points to the
                // stored copy.
                if (m_imgHash.TryAdd(strHash, strImgBase64))
                {
                    // On an Exchange server the image is kept only in this process's memory, and
                    // GetSQLData also refuses to read there.
                    if(!Settings.IsExchangeServer())
                        new System.Threading.Thread(delegate ()
                        {
                            LocalSignatureImageLibrary.AddImageAsync(strHash, strImgBase64);

                        }).Start();
                }
                else
                    m_log.Warn("AddImage:Hash already : HASH:" + strHash);
            }
            catch (Exception oEx)
            {
                m_log.Error("AddImage:" + oEx.Message);
            }
            return strHash;
        }
        /// <summary>
        /// Called on the thread started by AddImage. It opens and closes its own connection. A
        /// failure is only logged, so the image then exists only in the in-memory cache.
        /// </summary>
        public static void AddImageAsync(string strHash, string strData)
        {
            SqlConnection oConn = null;
            try
            {
                oConn = new SqlConnection(Settings.GetDBConnection());
                oConn.Open();
                var cmd = new SqlCommand("AddLocalSignatureImage", oConn)
                {
                    CommandType = CommandType.StoredProcedure,
                    Parameters = { new SqlParameter("@ImageHash", strHash), 
                    new SqlParameter("@ImageData", strData) }
                };
                cmd.ExecuteNonQuery();
            }
            catch (Exception oEx)
            {
                m_log.Fatal("AddImageAsync(:" + oEx.Message);
                m_log.Error(oEx.StackTrace.ToString());
            }
            finally
            {
                if (oConn != null)
                    oConn.Close();
            }

        }

        public static string GetSQLData(string strHash)
        {
            string strImageData = "";
            SqlConnection oConn= null;
            DataTable tbl = new DataTable();
            SqlCommand oCmd = new SqlCommand();
            // Returns before touching the database, so on Exchange a cache miss always yields an
            // empty string.
            if(Settings.IsExchangeServer())
            {
                m_log.Error("GetSQLData:Failed to find image with hash(UNSUPPORTED)" + strHash);
                return "";
            }
            try
            {
                oConn = new SqlConnection(Settings.GetDBConnection());
                oConn.Open();
                oCmd.Connection = oConn;
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.CommandText= "GetImageData";
                oCmd.Parameters.Add(new SqlParameter("@ImageHash",strHash));
                SqlDataAdapter dataAdapter = new SqlDataAdapter(oCmd);
                dataAdapter.Fill(tbl);
                // Only the first column of the first row is read. A NULL value fails the string
                // cast, which is caught below and returns an empty string.
                if(tbl.Rows.Count>0)
                    strImageData = ((string)tbl.Rows[0][0]);
                else
                    m_log.Error("GetSQLData:Failed to find image with hash" + strHash);


            }
            catch (Exception oEx)
            {
                m_log.Fatal("GetSQLData:" + oEx.Message);
                m_log.Error(oEx.StackTrace.ToString());
            }
            finally
            {
                if (oConn != null)
                    oConn.Close();
            }
            return strImageData;
        }
        public static string GetImageData(string strHash)
        {
            string strImageData = "";
            try
            {
                if (m_imgHash.ContainsKey(strHash))
                    strImageData = m_imgHash[strHash];
                else
                {
                    strImageData=GetSQLData(strHash);
                    // An empty result is not cached, so a later request for the same hash queries
                    // the database again.
                    if (strImageData == "")
                        m_log.Error("GetImageData:Failed to gat image:" + strHash);
                    else
                        if (m_imgHash.TryAdd(strHash, strImageData))
                        m_log.Info("GetImageData:Addec image to local cache:" + strHash);
                }
            }
            catch(Exception oEx)
            {
                m_log.Fatal("GetImageData:" + oEx.Message);
                m_log.Error(oEx.StackTrace.ToString());
            }
            return strImageData;
        }
    }
} 
