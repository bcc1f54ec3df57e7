    /*
     * Answers two JSON POST endpoints that build an email signature for a sender, plus two
     * endpoints that serve signature images. Each POST reads the raw body and works out who the
     * sender is: defaultsignaturepost checks a bearer token against a remote mailbox API, and
     * generatesignature checks an app key against the customer record. It then looks up the
     * customer and its configuration in the shared signature cache and passes them to
     * LocalSignatureGenerator. The result goes into a SignatureStatus that is returned as JSON.
     * The early refusals and the normal end each write one timing line through LogInforMessage;
     * refusals answer 401 with a numbered message.
     */
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.IO;
    using System.IO.Compression;
    using SELSARIO.MailSignature;
    using LocalSignatures.Classes;
    using System.Web.UI;
    using LocalSignatures.Interfaces;
    using Newtonsoft.Json;
    using System.Net;
    using System.IdentityModel.Tokens.Jwt;
    using log4net;
    using Newtonsoft.Json.Linq;

    namespace LocalSignatures.Controllers
{
    public class LocalSignaturesController : Controller
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(LocalSignaturesController));

        /// <summary>
        /// Sends a GET with the token as a bearer header and returns the whole body as one string,
        /// or "" on any failure; defaultsignaturepost relies on that empty result to reject a
        /// token.
        /// </summary>
        private string GetJSONRequest(string strAuthToken, string strRequest)
        {
            string strResponse = "";
            var request = (HttpWebRequest)WebRequest.Create(strRequest);
            request.ProtocolVersion = HttpVersion.Version11;
            request.Method = "GET";
            // A null proxy makes the request go straight to the server, ignoring any default proxy
            // setting.
            request.Proxy = null;
            request.ContentType = "application/json";
            request.Headers.Add(HttpRequestHeader.Authorization, "BEARER " + strAuthToken);

            HttpWebResponse response = null;
            try
            {
                // HttpWebRequest throws WebException for error status codes, so those go to the
                // catch and the result stays empty.
                response = (HttpWebResponse)request.GetResponse();
                m_log.Debug("GetJSONRequest-Got Request:");

                // Only other success codes reach this warning; their body is still read and
                // returned.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    m_log.Warn("GetJSONRequest request returned following error code:" + response.StatusCode.ToString());
                }
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string line = null;
                // ReadLine drops the line breaks, so a body of several lines comes back joined
                // without them.
                while ((line = reader.ReadLine()) != null)
                {
                    strResponse += line;
                }
                response.Close();
                m_log.Debug("GetJSONRequest-End:");
            }
            catch (Exception ex)
            {
                m_log.Fatal("GetJSONRequest:" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
            }
            finally
            {
                // Covers the path where reading threw before the close in the try block; closing a
                // response that is already closed has no further effect.
                if (response != null)
                    response.Close();
            }
            return strResponse;
        }
        private string GetURL()
        {
            return Request.Url.Scheme + "://" + Request.Url.Authority + Request.ApplicationPath.TrimEnd('/') + "/";
        }
        /// <summary>
        /// Sets status 401 and stops forms authentication from turning it into a login redirect, so
        /// the caller gets the JSON message itself.
        /// </summary>
        private JsonResult ReturnNotAuth(string strMessage)
        {
            Response.StatusCode = 401;
            Response.SuppressFormsAuthenticationRedirect = true;
            return Json(new { Message = strMessage });
        }
        [AllowAnonymous]
        [HttpPost]
        public JsonResult defaultsignaturepost()
        {
            DateTime start;
            DateTime end;
            String strConfig = "<none>";

            // The duration logged at the end is measured from here, so it includes reading the
            // body and the remote token check.
            start = DateTime.Now;
            LOCALSIGNATURE_STATUS status = LOCALSIGNATURE_STATUS.STATUS_UNKNOWN;
            string strFrom = "<unknown>";
            string strRefer = "";
            SignatureStatus res = new SignatureStatus();

      
            
            res.IsOK = false;


            // Rewinds the body so the whole JSON is read, whatever position an earlier reader left
            // it in.
            Request.InputStream.Seek(0, System.IO.SeekOrigin.Begin);
            string jsonString = new StreamReader(Request.InputStream).ReadToEnd();

            string strAuthToken = "";
            string to;
            string strResult = "";

            // This assigns the flag rather than adding it, so every outgoing connection in the
            // process is limited to TLS 1.2 from now on, not only this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            strRefer = Request.ServerVariables["remote_host"].ToString();

            try
            {
                String strURL = "https://outlook.office.com/api/v2.0/me/mailboxSettings";
                JObject jObject = JObject.Parse(jsonString);
                strAuthToken = (String)jObject["token"];
                String strServerURL = (String)jObject["RestURL"];
                String signatureType = (String)jObject["bodyType"];
                String includeBody = (String)jObject["includebody"];
                String strBody = (String)jObject["body"];
                String subject = (String)jObject["subject"];
                to = LSStringTools.GetJSONValue(jObject, "TO");
                // For "a@x; b@x;" the semicolons become commas and the trim removes separators at
                // both ends, giving "a@x, b@x"; separators in the middle stay.
                char[] charsToTrim = { ',', ' ', ';' };
                to = to.Replace(";", ",");
                to = to.Trim(charsToTrim);


                if (strAuthToken == "")
                {

                    status = LOCALSIGNATURE_STATUS.STATUS_EMPTYTOKEN;

                    // Each refusal writes its own timing line before returning, because the log
                    // call at the end of the method is not reached on these early returns.
                    end = DateTime.Now;
                    LogInforMessage(status,strConfig, start, end, strFrom, strRefer);
                    return ReturnNotAuth("Not authorised(4)");
                }
 
                string strTestToken = Settings.GetTestToken();
                // A token takes the full check unless a test token is configured and the given
                // token matches it exactly; with no test token configured, every token is checked.
                if (strTestToken == "" || strAuthToken != strTestToken)
                {
                    // The constructor decodes the token so that its claims can be read below;
                    // whether the token is accepted is decided by the remote call.
                    JwtSecurityToken token = new JwtSecurityToken(strAuthToken);

                    strURL = "https://outlook.office365.com/api/v2.0/me";
                    // Any non-empty response counts as success; an error status or exception
                    // inside GetJSONRequest yields "" and the request is refused with (1).
                    if (GetJSONRequest(strAuthToken, strURL) == "")
                    {
                        //if its no at zero then the token is invalid
                        m_log.Error("Failed to validate the toke using EWS:See logs for more information");
                        status = LOCALSIGNATURE_STATUS.STATUS_INVALIDTOKEN;
                        end = DateTime.Now;
                        LogInforMessage(status, strConfig, start, end, strFrom, strRefer);
                        return ReturnNotAuth("Not authorised(1)");
                    }

                    // The sender's identity comes from the upn claim; a token without it is
                    // refused with the same message (1).
                    if (token.Payload.ContainsKey("upn"))
                    {
                        strFrom = token.Payload["upn"].ToString();
                    }
                    else
                    {
                        m_log.Warn("No UPN in token");
                        status = LOCALSIGNATURE_STATUS.STATUS_INVALIDTOKEN;
                        end = DateTime.Now;
                        LogInforMessage(status, strConfig, start, end, strFrom, strRefer);
                        return ReturnNotAuth("Not authorised(1)");
                    }
                }
                else
                {
                    // The test token (appSetting TestToken) is only used when automating the test
                    strFrom = (String)jObject["address"];
                }
                // Push returns a handle whose disposal pops the value, so log lines inside carry
                // the sender and the context is removed again even on the early returns below.
                using (log4net.ThreadContext.Stacks["TennantUser"].Push(strFrom))
                {
                    if (to == null || to == "")
                    {
                        to = strFrom;
                    }
                    // A missing body key gives null, which is turned into "" so the generator
                    // always gets a string.
                    if (strBody == null)
                        strBody = "";


                    LocalSignatureGenerator Gen = new LocalSignatureGenerator();
                    Gen.BaseURL = GetURL();
                    Gen.From = strFrom;
                    Gen.To = to;
                    Gen.SignatureType = signatureType;
                    Gen.Subject = subject;

                    // Only the exact string "Y" turns body inclusion on; any other value leaves
                    // the generator's own setting untouched.
                    if (includeBody == "Y")
                        Gen.IncludeBody = true;
                    Gen.Body = strBody;

                   

                    try
                    {
                        LocalSignatureCustomers objCustomer;
                        ISignatureCache objCache = Classes.SignatureCache.GetSignatureCache();
                        // The customer is found from the sender address; null means no known
                        // customer and gives (3).
                        objCustomer = objCache.GetLocalSignatureCustomerObject(strFrom);
                        
                        if (objCustomer == null)
                        {
                            status = LOCALSIGNATURE_STATUS.STATUS_NOTAUTHORISED;
                            end = DateTime.Now;
                            LogInforMessage(status, strConfig, start, end, strFrom, strRefer);
                            return ReturnNotAuth("Not authorised(3)");
                        }

                        SignatureConfigurationListItem oCacheItem = null;
                        // The configuration entry supplies the tenant domain and customer id used
                        // below; without one the request gets (2).
                        oCacheItem = objCache.GetCustomerCacheWithDomain(objCustomer);

                        if (oCacheItem == null)
                        {
                            status = LOCALSIGNATURE_STATUS.STATUS_NOTAUTHORISED;
                            end = DateTime.Now;
                            LogInforMessage(status, strConfig, start, end, strFrom, strRefer);
                            return ReturnNotAuth("Not authorised(2)");
                        }

                        // One GUID names both dump files so a request and its result can be
                        // paired; whether to dump is decided by matching the raw request text.
                        string signatureGuid = Guid.NewGuid().ToString();
                        bool doDebugDump = (LogDebug.CheckDumpRegex(jsonString));
                        if (doDebugDump)
                        {
                            LogDebug.DumpRawDebugToFile(jsonString, oCacheItem.Domain, strFrom, $"{signatureGuid}_source");
                        }

                        // Nested inside the user context, this adds the tenant domain to every log
                        // line written while the signature is generated.
                        using (log4net.ThreadContext.Stacks["TennantID"].Push(oCacheItem.Domain))
                        {
                            Gen.CustomerID = oCacheItem.CustomerID;
                            // A false return means no signature: the generator's error list is
                            // joined with semicolons into the status and IsOK stays false.
                            if (!Gen.GenerateLocalSignature(oCacheItem))
                            {
                                strResult = "No signature was generated(" + String.Join(";", Gen.Error) + ")";
                                res.Status = strResult;
                                m_log.Fatal("GGenerateLocalSignature:" + strResult);

                                status = LOCALSIGNATURE_STATUS.STATUS_NOSIGANTURE;
                            }
                            else
                            {
                                status = LOCALSIGNATURE_STATUS.STATUS_SIGANTUREADDED;
                                res.IsOK = true;
                                res.Signature = Gen.Signature;
                                res.SignatureApplied = Gen.SignatureApplied;
                                res.Status = "Signature '" + Gen.SignatureApplied + "' added";
                                // The applied signature's name goes into the final timing line,
                                // showing which configuration was used.
                                strConfig = Gen.SignatureApplied;
                            }

                        }
                        if (doDebugDump)
                        {
                            // The result is dumped after the tenant context has been popped,
                            // serialised the same way it is returned.
                            LogDebug.DumpRawDebugToFile(JsonConvert.SerializeObject(res), oCacheItem.Domain, strFrom, $"{signatureGuid}_result");
                        }

                    }
                    catch (Exception ex)
                    {
                        // Failures in the cache lookup or in generation land here, still inside
                        // the user context, and are tagged (1) in the log; the response keeps IsOK
                        // false.
                        status = LOCALSIGNATURE_STATUS.STATUS_ERROR;
                        strResult = "An error occurred generating a preview:";
                        strResult = strResult + ex.Message;
                        res.Status = strResult;
                        m_log.Fatal("GenerateLocalSignature(1):" + ex.Message);
                        m_log.Info(ex.StackTrace.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                // JSON parsing, token decoding and other errors outside the inner block land here,
                // tagged (2); both catches answer with the status message instead of 401.
                status = LOCALSIGNATURE_STATUS.STATUS_ERROR;
                strResult = "An error occurred generating a preview:";
                strResult = strResult + ex.Message;
                res.Status = strResult;
                m_log.Fatal("GenerateLocalSignature(2):" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
            }

        
            // Reached after success, failed generation or a caught exception; only the early
            // refusals return before this.
            end = DateTime.Now;
            LogInforMessage(status, strConfig, start, end, strFrom, strRefer);
            return Json(res, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Has no bearer token: sender and recipient come straight from the body, and access rests
        /// on appid being a valid key for the sender's customer. Body and subject are always empty,
        /// and body inclusion is never set.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public JsonResult generatesignature()
        {
            DateTime start;
            DateTime end;
            String strConfig = "<none>";

            start = DateTime.Now;
            LOCALSIGNATURE_STATUS status = LOCALSIGNATURE_STATUS.STATUS_UNKNOWN;
            string strRefer = "";
            SignatureStatus res = new SignatureStatus();



            res.IsOK = false;


            Request.InputStream.Seek(0, System.IO.SeekOrigin.Begin);
            string jsonString = new StreamReader(Request.InputStream).ReadToEnd();


            string strResult;
            string to = "<unknown>";
            string from = "<unknown>";
            strRefer = Request.ServerVariables["remote_host"].ToString();

            try
            {
                string strAppID = "";
                JObject jObject = JObject.Parse(jsonString);
                strAppID = (String)jObject["appid"];
                from = (String)jObject["from"];
                to = (String)jObject["to"];
                String signatureType = (String)jObject["bodyType"];

                // A missing appid key gives null and an empty one gives "", and both are refused
                // with (4).
                if (strAppID == "" | strAppID == null)
                {
                    status = LOCALSIGNATURE_STATUS.STATUS_EMPTYTOKEN;

                    end = DateTime.Now;
                    LogInforMessage(status, strConfig, start, end, from, strRefer);
                    return ReturnNotAuth("Not authorised(4)");
                }

                using (log4net.ThreadContext.Stacks["TennantUser"].Push(from))
                {
                    LocalSignatureGenerator Gen = new LocalSignatureGenerator();
                    Gen.BaseURL = GetURL();
                    Gen.From = from;
                    Gen.To = to;
                    Gen.SignatureType = signatureType;
                    Gen.Body = "";
                    Gen.Subject = "";

                    try
                    {
                        LocalSignatureCustomers objCustomer;
                        ISignatureCache objCache = Classes.SignatureCache.GetSignatureCache();
                        // The customer is resolved first because the app key is checked against
                        // that customer's record; an unknown sender gets (3) and a wrong key gets
                        // (1).
                        objCustomer = objCache.GetLocalSignatureCustomerObject(from);
                        if (objCustomer == null)
                        {
                            m_log.Error("generatesignature:Invalid from:" + from);
                            status = LOCALSIGNATURE_STATUS.STATUS_NOTAUTHORISED;
                            end = DateTime.Now;
                            LogInforMessage(status, strConfig, start, end, from, strRefer);
                            return ReturnNotAuth("Not authorised(3)");
                        }
                        if(!objCustomer.IsValidAppKey(strAppID))
                        {
                            m_log.Error("generatesignature:Invalid app key");
                            status = LOCALSIGNATURE_STATUS.STATUS_INVALIDTOKEN;
                            end = DateTime.Now;
                            LogInforMessage(status,  strConfig, start, end, from, strRefer);
                            return ReturnNotAuth("Not authorised(1)");
                        }

                        SignatureConfigurationListItem oCacheItem = null;
                        oCacheItem = objCache.GetCustomerCacheWithDomain(objCustomer);
                        if (oCacheItem == null)
                        {
                            status = LOCALSIGNATURE_STATUS.STATUS_NOTAUTHORISED;
                            end = DateTime.Now;
                            LogInforMessage(status, strConfig, start, end, from, strRefer);
                            return ReturnNotAuth("Not authorised(2)");
                        }
                        using (log4net.ThreadContext.Stacks["TennantID"].Push(oCacheItem.Domain))
                        {
                            Gen.CustomerID = oCacheItem.CustomerID;
                            // On failure the status lists the generator's errors and the log line
                            // is tagged GeneratePreview.
                            if (!Gen.GenerateLocalSignature(oCacheItem))
                            {
                                strResult = "A fatal error occured generting this preview. please see the application log for further details";
                                strResult = "No signature was generated(" + String.Join(";", Gen.Error) + ")";
                                res.Status = strResult;
                                m_log.Fatal("GeneratePreview:" + strResult);
                                status = LOCALSIGNATURE_STATUS.STATUS_NOSIGANTURE;
                            }
                            else
                            {
                                status = LOCALSIGNATURE_STATUS.STATUS_SIGANTUREADDED;
                                res.IsOK = true;
                                res.Signature = Gen.Signature;
                                res.SignatureApplied = Gen.SignatureApplied;
                                res.Status = "Signature '"+Gen.SignatureApplied+"' added";
                                strConfig = Gen.SignatureApplied;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // As in defaultsignaturepost, inner failures keep the sender context and
                        // are tagged (1), while outer ones are tagged (2).
                        status = LOCALSIGNATURE_STATUS.STATUS_ERROR;
                        strResult = "An error occurred generating a preview:";
                        strResult = strResult + ex.Message;
                        res.Status = strResult;
                        m_log.Fatal("GenerateLocalSignature(1):" + ex.Message);
                        m_log.Info(ex.StackTrace.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                status = LOCALSIGNATURE_STATUS.STATUS_ERROR;
                strResult = "An error occurred generating a preview:";
                strResult = strResult + ex.Message;
                res.Status = strResult;
                m_log.Fatal("GenerateLocalSignature(2):" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
            }
            end = DateTime.Now;
            LogInforMessage(status, strConfig, start, end, from, strRefer);
            return Json(res, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds one line of the form SignatureGeneration:sender - status - config - (duration ms)
        /// - (host); a request that ends 250 ms after it starts logs (250ms).
        /// </summary>
        private void LogInforMessage(LOCALSIGNATURE_STATUS eStatus, String strConfig, DateTime dStart, DateTime dEnd, string strFrom, string strRefer)
        {

            string strLog = "";
            TimeSpan diff = dEnd.Subtract(dStart);

            strLog = "SignatureGeneration:" + strFrom + " - " + eStatus.ToString() + " - " + strConfig + " - (" + diff.TotalMilliseconds.ToString() + "ms) - (" + strRefer + ")";

            m_log.Info(strLog);
        }
        [AllowAnonymous]
        [OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
        public ActionResult Images(string id)
        {
            byte[] bytImage = null;
            try
            {
                // The id is looked up as base64 text and decoded; a failed lookup or text that is
                // not valid base64 throws and is answered with 404.
                bytImage = System.Convert.FromBase64String(LocalSignatureImageLibrary.GetImageData(id));
            }
            catch (Exception ex)
            {
       
                m_log.Error("GetImage " + ex.StackTrace.ToString());
                return HttpNotFound();
            }

            // The bytes are always labelled image/png, whatever format they hold.
            return File(bytImage, "image/png");
        }

        [AllowAnonymous]
        [OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
        public ActionResult ImagesEx(int iCustID, string strHash)
        {
            byte[] bytImage = null;
            try
            {
                bytImage = System.Convert.FromBase64String(LocalSignatureImageLibrary.GetImageData (strHash));
            }
            catch (Exception ex)
            {

                m_log.Error("GetImageEx " + ex.StackTrace.ToString());
                return HttpNotFound();
            }

            return File(bytImage, "image/png");
        }
    }
}
