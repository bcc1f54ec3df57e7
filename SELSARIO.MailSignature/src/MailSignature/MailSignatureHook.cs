using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Mail;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureStringTools;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// This is the main entry point for signature adding from the Trasport hooks from Exchange
    /// </summary>
    public class MailSignatureHook
    {
        #region Logging Memebers
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MailSignatureHook));
        #endregion

        private SignatureConfigurationCache m_objConfig = null;
        #region Events

        /// <summary>
        /// Event to provide header based post processing
        /// </summary>
        public event EventHandler<ProcessHeadersArgs> ProcessHeaders;

            /// <summary>
            /// Method that actuall performs the firing of the event
            /// </summary>
            /// <param name="e"></param>
            protected virtual void OnProcessHeaders(ProcessHeadersArgs e)
            {
                EventHandler<ProcessHeadersArgs> handler = ProcessHeaders;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
        #endregion
        #region Constructors
            public MailSignatureHook(SignatureConfigurationCache objConfigCache)
        {
            m_objConfig = objConfigCache;
        }
        #endregion 

        #region Methods
        /// <summary>
        /// Base method to work out of the mail has already been processed i.e. not returned to Exchange for analysis
        /// and to ensure that we are not doing it twice if Exchange has been confused with the number of server it actually has
        /// 
        /// In either case this function adds an X-CWESigProcessedFlag to then email to aid checks on forward email not
        /// resulting in further CW tags.
        /// </summary>
        /// <param name="lstHeaders">The mail headeds</param>
        /// <param name="pEmailHeaders">The parsed email headers</param>
        /// <returns>True if the email has already been processed </returns>
        private bool HasMailBeenProcessed(ref HeaderList lstHeaders,ref EmailHeaders pEmailHeaders)
        {
            TextHeader objNewHeader = null;
            bool bRet = false;

            //flags to be checked and updated if the email has not already been processed
            string strCWHeader = "X-CWesigProcessed";
            string strVersionHeader = "X-MAIL_SIG_VERSION";
            string strServerHeader = "X-MAIL_SIG_SERVER";

            log.Debug("HasMailBeenProcessed:START");

            //look if the email has been flagged as processed
            if (lstHeaders.FindFirst(strCWHeader) != null)
            {
                bRet = true;
                log.Debug("HasMailBeenProcessed:Found X-CWEsigProcessedFlag");
            }
            else
            {
                //email has not been flagged as processed so add the header
                //adding Mime Headers
                log.Debug("HasMailBeenProcessed:Adding X-CWEsigProcessedFlag");

                //Add a processedFlag at the bottom of the headers
                MimeNode objLastChild = lstHeaders.LastChild;
                objNewHeader = new TextHeader(strCWHeader, "Y");
                lstHeaders.InsertBefore(objNewHeader, objLastChild);

                //Add the custom headers for passing info around the system
                string strVersion = ServerInfo.ServerVersion;
                string strServer = ServerInfo.ServerName;
                
                objNewHeader = new TextHeader(strVersionHeader, strVersion);
                lstHeaders.InsertBefore(objNewHeader, objLastChild);

                objNewHeader = new TextHeader(strServerHeader, strServer);
                lstHeaders.InsertBefore(objNewHeader, objLastChild);

                //Lets add what we can add to the EmailHeader
                pEmailHeaders.Add(strCWHeader, "Y");
                pEmailHeaders.Add(strVersionHeader, strVersion);
                pEmailHeaders.Add(strServerHeader, strServer);
            }

            //fire event
            ProcessHeadersArgs pArgs = new ProcessHeadersArgs();
            pArgs.lstHeaders = lstHeaders;
            pArgs.pEmailHeaders = pEmailHeaders;
            OnProcessHeaders(pArgs);


            log.Debug("HasMailBeenProcessed:End - returning " + bRet.ToString());
            return bRet;
        } //HasMailBeenProcessed

        /// <summary>
        /// Is the email defined as belonging to this server, can overrided for explict domain checking
        /// </summary>
        /// <returns></returns>
        public bool HasEmailPassedFilter()
        {
            //always return true, can be overriden
            return true;
        }

        private string GetNameFromEmail(EmailMessage mMailMessage)
        {
            string strUser = "";

            //Get the current username
            if (mMailMessage.From == null)
            {
                log.Error("GetNameFromEmail:EmailMessage.From is Empty");
            }
            else
            {
                strUser = mMailMessage.From.SmtpAddress;
            }

            return strUser;
        }

        #region News Parser
        /// <summary>
        /// This function is used to join the headers that are sometimes
        /// spread over multipl lines
        /// 
        /// This mostly affects Context and Subject fields
        /// </summary>
        /// <param name="pEmailHeaders"></param>
        /// <param name="strLine"></param>
        /// <param name="strHeader"></param>
        private void DoHeaderContCheck(ref EmailHeaders pEmailHeaders, string strLine, ref string strHeader)
        {
            log.Debug("DoHeaderContCheck:START");
            int iPos = strLine.IndexOf(" ");
            int iPosTab = strLine.IndexOf("\t");
            if (iPos == 0 | iPosTab == 0)
            {
                //found a continuation Header
                log.Debug("DoHeaderContCheck:Continuation Header");
                strHeader += strLine;
            }
            else
            {
                if (strHeader == "")
                {
                    log.Debug("DoHeaderContCheck:Empty Header - starting new line");
                    strHeader = strLine;
                }
                else
                {
                    log.Debug("DoHeaderContCheck:Adding Header");
                    EmailHeaders.AddHeaderToList(ref pEmailHeaders, strHeader);
                    strHeader = strLine;
                }
            }

            log.Debug("DoHeaderContCheck:END");
        }

        /// <summary>
        /// This function load all appropriate MIME headers into the pEmailHeaders with lookups on the returned headers
        /// so that they can be used later for LookUp MetaTags
        /// 
        /// This function is required as MimeMessage does not parse all Mime headers originating for outlook 
        /// i.e. it does not give us X-MAILER. On output this file is converted into MimeMessage for output 
        /// so that original formatted is restored
        /// </summary>
        /// <param name="pEmailHeaders"></param>
        /// <param name="stIn"></param>
        private void GetAllHeaders(ref EmailHeaders pEmailHeaders, Stream stIn)
        {
            string strResult;
            string strLine = "";
            string strHeader = "Content-Type";
            string strContType = "";

            log.Debug("GetAllHeaders:START");

            //instantiate a specialized reader
            RawMimeReader rStreamReader = new RawMimeReader(stIn);

            strResult = rStreamReader.ReadStringLine();
            log.Debug("GetAllHeaders:StartLine:" + strResult);
            while (strResult != null)
            {
                //common section to all Forumats
                if (strResult.StartsWith(strHeader, System.StringComparison.OrdinalIgnoreCase))
                {
                    //got to written headers
                    strContType = StringTools.GetNamedParam(strHeader + ":", strResult);
                    if (strContType == " application/ms-tnef")
                    {
                        pEmailHeaders.Clear();
                        log.Debug("GetAllHeaders:Found a TNEF File");
                        strLine = "";
                        strResult = rStreamReader.ReadStringLine();
                        while (strResult != "")
                        {
                            DoHeaderContCheck(ref pEmailHeaders, strResult, ref strLine);
                            log.Debug("GetAllHeaders:StartLine(1):" + strResult);
                            strResult = rStreamReader.ReadStringLine();
                        }

                        DoHeaderContCheck(ref pEmailHeaders, strResult, ref strLine);
                    }
                    else
                    {
                        if (strContType == " multipart/mixed")
                        {
                            if (strLine.StartsWith("received:", System.StringComparison.OrdinalIgnoreCase))
                            {
                                pEmailHeaders.Clear();
                                log.Debug("GetAllHeaders:Found a new MULTIPART");
                                //this is for gmail, we add this to a clear list
                                int iPos, iPosTab;
                                do
                                {
                                    strResult = rStreamReader.ReadStringLine();
                                    iPos = strResult.IndexOf(" ");
                                    iPosTab = strResult.IndexOf("\t");
                                } while (iPos == 0 | iPosTab == 0);

                                strLine = "";
                                while (strResult != "")
                                {
                                    DoHeaderContCheck(ref pEmailHeaders, strResult, ref strLine);
                                    log.Debug("GetAllHeaders:StartLine(1):" + strResult);
                                    strResult = rStreamReader.ReadStringLine();
                                }

                                DoHeaderContCheck(ref pEmailHeaders, strResult, ref strLine);
                            }
                            else
                            {
                                EmailHeaders.AddHeaderToList(ref pEmailHeaders, strLine);
                            }
                        }
                        else
                        {
                            EmailHeaders.AddHeaderToList(ref pEmailHeaders, strLine);
                        }
                    }
                    break;
                }

                //line header is fully read
                DoHeaderContCheck(ref pEmailHeaders, strResult, ref strLine);
                
                log.Debug("GetAllHeaders:StartLine(2):" + strResult);
                strResult = rStreamReader.ReadStringLine();
            }

            log.Debug("GetAllHeaders:END");
        }
        #endregion
        /// <summary>
        /// This method does all the heavily lifting for the sig application it mainly looks after the mail handling and such like
        /// aspects of the process.
        /// 
        /// Firstly it uses AlreadyProcessedTest to ensure that the email is not already Processed then ensues it belongs to this server
        /// then gets the effective configuration file(s). Next the main routine is called to add signatures and the appropriate lookup
        /// text/html.
        /// 
        /// The Return value from this method is based on http://www.ietf.org/rfc/rfc2821.txt, section 3.2. A signicant change has
        /// been to return 421 instead of 451 so that the Connector envelope can decided on retry logic and advice/failure 
        /// rather than this server i.e. an email cannot be processed as this app does not decide or act outside of the process.
        /// </summary>
        /// <param name="stIn"></param>
        /// <param name="mMailMessage"></param>
        /// <param name="stReturn"></param>
        /// <param name="strSMTPFrom"></param>
        /// <param name="strRCPT"></param>
        /// <returns></returns>
        public SIGNATURE_STATUS_EXT DoSig(Stream stIn, ref EmailMessage mMailMessage, ref Stream stReturn,string strSMTPFrom, List<string> lstRCPT,SIGNATURE_PROPERTIES tProperties)
        {
            string strFromAddress = "";
            string strUserPrincipal = "";
            SIGNATURE_STATUS eRet = SIGNATURE_STATUS.STATUS_UNKNOWN;
            HeaderList lstHeaders;
            EmailHeaders pEmailHeaders;
            DateTime dStart = DateTime.Now;
            DateTime dEnd;
            List<string> lstUserGroups = new List<string>();
            Dictionary<string, string> dSMTPProps = new Dictionary<string, string>();

            try
            {
                dSMTPProps.Add("SMTPFROM", strSMTPFrom);
                dSMTPProps.Add("SMTPRCPTTO", String.Join(";", lstRCPT.ToArray()));
            }
            catch (Exception ex)
            {
                log.Fatal("Do:Exception on Envelope fields(1):" + ex.Message);
                log.Fatal(ex.StackTrace.ToString());
            }

            pEmailHeaders = new EmailHeaders();
            pEmailHeaders.EmailProperties = dSMTPProps;


            SIGNATURE_STATUS_EXT sRetStruct = new SIGNATURE_STATUS_EXT();
            sRetStruct.MessageID = mMailMessage.MessageId.ToString();
            sRetStruct.EmailProperties = dSMTPProps;


            log.Debug("DoSig:START");
            lstHeaders = mMailMessage.MimeDocument.RootPart.Headers;
            log.Debug("DoSig:Getting All Headers");

            //was getting a single letter the end here getting around this by reading it in 
            GetAllHeaders(ref pEmailHeaders, stIn);
            
            log.Debug("DoSig:Parsed Headers");

            //Get the current username
            strFromAddress = GetNameFromEmail(mMailMessage);
            log.Debug("DoSig:Processing email from:" + strFromAddress);

            // now get the address from the headers
            string strEmail = EmailTools.GetNameFromEmail(ref pEmailHeaders);
            if (strEmail == "")
            {
                log.Warn("DoSig:Email does not contain from MIME Header:unable to process:");
            }

            if (this.HasMailBeenProcessed(ref lstHeaders, ref pEmailHeaders))
            {
                //return if this module (or another version has already added a signature
                eRet = SIGNATURE_STATUS.STATUS_ALREADYPROCESSED;
            }
            else
            {
                if (tProperties.CustomerStatus == CUSTOMER_STATUS.CUSTOMER_STATUS_DISABLED)
                {
                    eRet = SIGNATURE_STATUS.STATUS_DISABLED;
                }
                //check if we have found a from address and a valid email from one of the places above
                else if (strFromAddress == "" || strEmail == "")
                {
                    eRet = SIGNATURE_STATUS.STATUS_NOFROMFIELD;
                }
                else if (m_objConfig == null)
                {
                        eRet = SIGNATURE_STATUS.STATUS_INVALIDCACHE;
                }
                else if (m_objConfig.SignataureLicences.HasLicenceExpired())
                {
                    //is he removal of the sig licences
                    eRet = SIGNATURE_STATUS.STATUS_INVALIDLICENCE;
                    log.Debug("DoSig:Returned Expired Licence");
                }
                else
                {
                    //are we processing this email or if you are going to do other filter checks here this is th place for it
                    if (this.HasEmailPassedFilter())
                    {
                        //Get the SamAccountName from the email address
                        if (m_objConfig.SignatureDirectory.IsInternalUser(strFromAddress, ref lstUserGroups, ref strUserPrincipal))
                        {
                            SentItem objSentItem = new SentItem();
                            //make this information available to the log function
                            sRetStruct.UserPrincipal = strUserPrincipal;

                            eRet = ProcessEmail(ref pEmailHeaders, ref mMailMessage, stIn, strUserPrincipal, lstUserGroups, ref stReturn,ref objSentItem); //have to pass the orig headers
                            if (eRet == SIGNATURE_STATUS.STATUS_SIGANTUREADDED)
                            {
                                objSentItem.MessageID = mMailMessage.MessageId.ToString();
                                objSentItem.User = strUserPrincipal;
                                objSentItem.TenantID = tProperties.CustomerID;
                                SentItemExporter.ProcessSentItem(m_objConfig, objSentItem);
                            }
                        }
                        else
                        {
                            eRet = SIGNATURE_STATUS.STATUS_NOTINTERNAL;
                        }
                    }
                    else
                    {
                        //Global filter did not add a sig this function is overriadable
                        eRet = SIGNATURE_STATUS.STATUS_GLOBALFILTER;
                    }
                }
            }
            // log incoming mail properties for billing
            dEnd = DateTime.Now;
            LogInforMessage(eRet,dStart,dEnd, strFromAddress, mMailMessage.MessageId.ToString(),ref pEmailHeaders);

            log.Debug("DoSig:end");

            sRetStruct.Configuration = StringTools.GetHeaderWithCheck(ref pEmailHeaders, "X-MAIL_SIG_CONFIGNAME");
            sRetStruct.ReturnCode = eRet;
            return sRetStruct;
        } //DoSig

        /// <summary>
        /// Logs the complete message format, will log other formats if setup
        /// </summary>
        /// <param name="eStatus"></param>
        /// <param name="strFrom"></param>
        private void LogInforMessage(SIGNATURE_STATUS eStatus,DateTime dStart,DateTime dEnd,string strFrom,string strID, ref EmailHeaders pEmailHeaders)
        {
            string strMessage = "";
            TimeSpan tSpan = dEnd.Subtract(dStart);
            strMessage = strFrom + "(" + strID + ") - (" +tSpan.TotalMilliseconds.ToString() + "ms) - ";
            switch (eStatus)
            {
                case SIGNATURE_STATUS.STATUS_INVALIDLICENCE:
                    strMessage += "Invalid Licence- unable to process";
                    break;
                case SIGNATURE_STATUS.STATUS_SIGANTUREADDED:
                    strMessage += "Processed By Configuration:" + StringTools.GetHeaderWithCheck(ref pEmailHeaders, "X-MAIL_SIG_CONFIGNAME");
                    break;
                case SIGNATURE_STATUS.STATUS_ALREADYPROCESSED:
                    strMessage += "Already Processed By:" + StringTools.GetHeaderWithCheck(ref pEmailHeaders, "X-MAIL_SIG_SERVER");
                    break;
                case SIGNATURE_STATUS.STATUS_NOSIGNATURE:
                    strMessage += "No assigned configuration";
                    break;
                case SIGNATURE_STATUS.STATUS_GLOBALFILTER:
                    strMessage += "Global Filter Appied";
                    break;
                case SIGNATURE_STATUS.STATUS_INVALIDCACHE:
                    strMessage += "Invalid cache- unable to process";
                    break;
                case SIGNATURE_STATUS.STATUS_NOTINTERNAL:
                    strMessage += "External Email";
                    break;
                case SIGNATURE_STATUS.STATUS_UNKNOWN:
                    strMessage += "Status UNKNOWN!";
                    break;
                case SIGNATURE_STATUS.STATUS_ERROR:
                    strMessage += "An errorm occured processing this email";
                    break;
            }
            
            log.Info(strMessage);
        }


        /// <summary>
        /// Embedded HTML fields are just key value pairs so they can be manipulated with the other infomation
        /// held within Email Headers. This function performs that task so that they do not require any special process within
        /// the second steps. In v4.2 we had to process the embedded commands with the fields as well, this bascially does this
        /// in an organsie manner.
        /// 
        /// To use with the embedded HTML enabled it with
        /// <configurationItem>
        /// <name>General</name>
        /// <value>LookupFieldEvaluate</value>
        /// </configurationItem>
        /// and a semicolon separated list of key names. You should use the same fields for the HTML and plain versions of this functionality
        /// to afiliate the results as otherwise it will break the expeceted link bcak to the outlook HTML and plain versions
        /// </summary>
        /// <param name="pEmailHeaders"></param>
        private void ProcessEmbeddedLookupFields(ref EmailHeaders pEmailHeaders)
        {
            string[] splitChar = {";"};
            LookupParser Parser = new LookupParser(m_objConfig);
            Dictionary<string, string> dLocalCache = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            string strPassedString;

            if (pEmailHeaders.ContainsKey("LookupFieldEvaluate"))
            {
                string[] strItemsToEvaluate= pEmailHeaders["LookupFieldEvaluate"].Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
                foreach (string strItemToEvaluate in strItemsToEvaluate)
                {
                    if (pEmailHeaders.ContainsKey(strItemToEvaluate))
                    {
                        BinaryData bdAttachment = null;
                        strPassedString = pEmailHeaders[strItemToEvaluate];

                        Parser.FindCommand(ref dLocalCache, ref pEmailHeaders, ref strPassedString, PARSE_FORMAT.FORMAT_HTML,ref bdAttachment);
                        
                        pEmailHeaders[strItemToEvaluate] = strPassedString;
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the header that selects a test signature, either the plain or the X- prefixed version,
        /// with the SUB suffix when a sub signature is requested
        /// </summary>
        /// <param name="pEmailHeaders"></param>
        /// <param name="strUseHeader">The value of the found header</param>
        /// <param name="bSubSig">True to look for the sub signature header</param>
        /// <returns>True if the header was found</returns>
        private bool GetCWUseSignatureHeader(ref EmailHeaders pEmailHeaders, ref string strUseHeader, bool bSubSig)
        {
            string strHeader = "CWUseSignature";
            string strXHeader = "X-CWUseSignature";
            string strSubSuffix = "SUB";

            if (bSubSig)
            {
                strHeader += strSubSuffix;
                strXHeader += strSubSuffix;
            }

            if (pEmailHeaders.ContainsKey(strHeader))
            {
                strUseHeader = pEmailHeaders[strHeader];
                return true;
            }

            if (pEmailHeaders.ContainsKey(strXHeader))
            {
                strUseHeader = pEmailHeaders[strXHeader];
                return true;
            }

            return false;
        }


        /// <summary>
        /// This is the entry point for the main sig functionality
        /// </summary>
        /// <param name="pEmailHeaders"></param>
        /// <param name="mMailMessage"></param>
        /// <param name="stIn"></param>
        /// <param name="strUser"></param>
        /// <param name="lstUserGroups"></param>
        /// <param name="stOut"></param>
        /// <param name="objSentItem"></param>
        /// <returns></returns>
        public SIGNATURE_STATUS ProcessEmail(ref EmailHeaders pEmailHeaders,ref EmailMessage mMailMessage,Stream stIn, string strUser,List<string> lstUserGroups, ref Stream stOut, ref SentItem objSentItem)
        {
            MimeParser objMime;
            SignatureConfiguration objConfig = null;
            List<MailSignature> lstClientSig = null;
            string strUsedSigs = "";
            log.Debug("ProcessEmail:START");

            Dictionary<string, string> dLocalCache = m_objConfig.GetUserLookupCache(strUser);
            objMime = new MimeParser(m_objConfig);
            objMime.SentRequest = objSentItem;
            if (mMailMessage.MapiMessageClass == "IPM.Schedule.Meeting.Request")
            {
                objMime.IsMeeting = true;
            }

            objMime.ParseInputStream(stIn,ref pEmailHeaders);

            if (objMime.InError)
            {
                return SIGNATURE_STATUS.STATUS_ERROR;
            }

            //add the common fields here
            try
            {
                pEmailHeaders.EmailProperties.Add("EmailHTML", objMime.GetHTMLBodyCommon(ref pEmailHeaders));
                pEmailHeaders.EmailProperties.Add("EmailPlain", objMime.GetPlainBodyCommon(ref pEmailHeaders));
            }
            catch (Exception ex)
            {
                log.Fatal("Do:Exception on BodyCommon fields(1):" + ex.Message);
                log.Fatal(ex.StackTrace.ToString());
            }


            //get the signature configuration, either a requested test one, an embedded one or the user's
            string strTestSig = "";
            if (GetCWUseSignatureHeader(ref pEmailHeaders, ref strTestSig,false))
            {
                int iTestSigID;
                if (int.TryParse(strTestSig, out iTestSigID))
                {
                    objConfig = m_objConfig.GetConfigurationDocumentByID(iTestSigID);
                }
                else
                {
                    log.Warn("ProcessEmail:Failed to determing the ID of the Test config:" + strTestSig);
                }
            }
            else if (GetCWUseSignatureHeader(ref pEmailHeaders, ref strTestSig,true))
            {
                //partial, slightly diff
                int iTestPartSigID;
                if (int.TryParse(strTestSig, out iTestPartSigID))
                {
                    MailSignature sTestSig = m_objConfig.GetSubSignatureConfigurationDocumentByID(iTestPartSigID);
                    if (sTestSig != null)
                    {
                        lstClientSig = new List<MailSignature>();
                        lstClientSig.Add(sTestSig);
                        objConfig = new SignatureConfiguration(m_objConfig);
                        objConfig.SignatureName = "SUBSIG-" + sTestSig.SignatureName; 
                    }
                    
                }
                else
                {
                    log.Warn("ProcessEmail:Failed to determing the ID of the Test config:" + strTestSig);
                }
            }
            else if (pEmailHeaders.ContainsKey("CWUseEmbedded"))
            {
                //this is the test version using the supplied configuration
                string strEmbeddedHTML = "";
                string strEmbeddedPlain = "";
                MailSignature sTestEmbeddedSig = new MailSignature();
                objConfig = new SignatureConfiguration(m_objConfig);
                if (pEmailHeaders.ContainsKey("CWUseEmbedded_HTML"))
                {
                    strEmbeddedHTML = pEmailHeaders["CWUseEmbedded_HTML"];
                    strEmbeddedHTML = strEmbeddedHTML.Replace("*", "\r\n");
                    sTestEmbeddedSig.HTMLSignature = strEmbeddedHTML;
                    sTestEmbeddedSig.SignatureName = "Embedded HTML Test Email";
                }

                if (pEmailHeaders.ContainsKey("CWUseEmbedded_Plain"))
                {
                    strEmbeddedPlain = pEmailHeaders["CWUseEmbedded_Plain"];
                    strEmbeddedPlain = strEmbeddedPlain.Replace("*", "\r\n");
                    sTestEmbeddedSig.PlainSignature = strEmbeddedPlain;
                    sTestEmbeddedSig.SignatureName = "Embedded Plain Text Test Email";
                }

                objConfig.SetMainSignature(sTestEmbeddedSig);
                    
            }
            else
            {
                objConfig = m_objConfig.GetConfigurationDocuments(strUser, lstUserGroups,ref pEmailHeaders);
            }
            if (objConfig == null)
            {
                log.Debug("ProcessEmail:No retunred signature configuration");
                return SIGNATURE_STATUS.STATUS_NOSIGNATURE;
            }


            if (lstClientSig == null)
            {
               lstClientSig = objConfig.EvaluateMailSignatures(ref pEmailHeaders,lstUserGroups);
            }
            //store the configuration in the Header overall config
            pEmailHeaders.Add("X-MAIL_SIG_CONFIGNAME", objConfig.SignatureName);

            //this allows the block insert to work correctly and only add a signature on a per mail basis
            objMime.ConvertPlainTextToHTML = objConfig.ConvertPlainTextToHTML;

            //process any embedded macro signatures after the that point
            ProcessEmbeddedLookupFields(ref pEmailHeaders);

            //start main signature adding from here
            EmailModifier eModMain = m_objConfig.GetModifierFromName(objConfig.MainSignature);
            if (eModMain != null)
            {
                eModMain.ApplyHeaderModifiers(ref pEmailHeaders);
            }

            if (lstClientSig.Count == 0)
            {
                log.Debug("ProcessEmail:No signature configurations detected");
                objMime.CheckforTNEF();
            }
            foreach (MailSignature aSig in lstClientSig)
            {
                //this is a per signature basis so that attachment cannot be seen across the piece
                BinaryData bdAttachment = new BinaryData();
                objMime.AddSignatureToMime(aSig, ref dLocalCache, ref pEmailHeaders, ref bdAttachment);
                strUsedSigs += aSig.SignatureName + ";";
                
            }

            //write out the sigs that were used 
            pEmailHeaders.Add("X-MAIL_SIG_CONFIGNAMEPLIED", strUsedSigs);


            if (objMime.InError)
            {
                log.Debug("ProcessEmail:MIME Parser returned an error");
                return SIGNATURE_STATUS.STATUS_ERROR;
            }


            log.Debug("ProcessEmail:Writing new MIME to outbound stream");
            stOut = new MemoryStream();


            //Write the the headers and new email body
            objMime.WriteToStream(stOut,ref pEmailHeaders);
            stOut.Flush();

            log.Debug("ProcessEmail:END");

            return SIGNATURE_STATUS.STATUS_SIGANTUREADDED;
        } //ProcessEmail
        #endregion
    } //MailSignatureHook
}//end of namespace
