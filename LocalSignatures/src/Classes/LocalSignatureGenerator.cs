/*
 * Builds a signature preview by wrapping a sample or caller-supplied body in a minimal MIME
 * message, running it through the MailSignatureHook pipeline and reading the signed result back.
 * GenerateLocalSignature assembles the message, GenerateLS checks the sender and runs the hook,
 * and ProcessReturnMemoryStream parses the returned stream and extracts the body. Inline images
 * referenced by cid are then stored in LocalSignatureImageLibrary and replaced by hosted URLs.
 * Relative OWA attachment paths are made absolute. The setters must be called before
 * GenerateLocalSignature, and results are read from Signature, SignatureApplied and Error
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SELSARIO.MailSignature;
using System.IO;
using System.Text.RegularExpressions;
using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;
using System.Net.Mail;
using System.Text;
using System.Net.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Mime;
using SELSARIO.MailSignatureStringTools;

namespace LocalSignatures.Classes
{
    /// <summary>
    /// One instance holds the inputs and outputs of a generation run in its fields, so set From,
    /// SignatureType, Subject, IncludeBody or Body, CustomerID and BaseURL before calling
    /// GenerateLocalSignature.
    /// </summary>
    public class LocalSignatureGenerator
    {
        /// <summary>
        /// Base64 image text that ProcessImageTags assigns as a data URI in the branch where a cid
        /// image is not found in the parser.
        /// </summary>
        const string m_strQIMG = "R0lGODlhuQBuAHAAACH5BAAAAAAALAAAAAC5AG4AhwAAAAAAMwAAZgAAmQAAzAAA/wArAAArMwArZgArmQArzAAr/wBVAABVMwBVZgBVmQBVzABV/wCAAACAMwCAZgCAmQCAzACA/wCqAACqMwCqZgCqmQCqzACq/wDVAADVMwDVZgDVmQDVzADV/wD/AAD/MwD/ZgD/mQD/zAD//zMAADMAMzMAZjMAmTMAzDMA/zMrADMrMzMrZjMrmTMrzDMr/zNVADNVMzNVZjNVmTNVzDNV/zOAADOAMzOAZjOAmTOAzDOA/zOqADOqMzOqZjOqmTOqzDOq/zPVADPVMzPVZjPVmTPVzDPV/zP/ADP/MzP/ZjP/mTP/zDP//2YAAGYAM2YAZmYAmWYAzGYA/2YrAGYrM2YrZmYrmWYrzGYr/2ZVAGZVM2ZVZmZVmWZVzGZV/2aAAGaAM2aAZmaAmWaAzGaA/2aqAGaqM2aqZmaqmWaqzGaq/2bVAGbVM2bVZmbVmWbVzGbV/2b/AGb/M2b/Zmb/mWb/zGb//5kAAJkAM5kAZpkAmZkAzJkA/5krAJkrM5krZpkrmZkrzJkr/5lVAJlVM5lVZplVmZlVzJlV/5mAAJmAM5mAZpmAmZmAzJmA/5mqAJmqM5mqZpmqmZmqzJmq/5nVAJnVM5nVZpnVmZnVzJnV/5n/AJn/M5n/Zpn/mZn/zJn//8wAAMwAM8wAZswAmcwAzMwA/8wrAMwrM8wrZswrmcwrzMwr/8xVAMxVM8xVZsxVmcxVzMxV/8yAAMyAM8yAZsyAmcyAzMyA/8yqAMyqM8yqZsyqmcyqzMyq/8zVAMzVM8zVZszVmczVzMzV/8z/AMz/M8z/Zsz/mcz/zMz///8AAP8AM/8AZv8Amf8AzP8A//8rAP8rM/8rZv8rmf8rzP8r//9VAP9VM/9VZv9Vmf9VzP9V//+AAP+AM/+AZv+Amf+AzP+A//+qAP+qM/+qZv+qmf+qzP+q///VAP/VM//VZv/Vmf/VzP/V////AP//M///Zv//mf//zP///wAAAAAAAAAAAAAAAAj/APcJHEiwoMGDCBMqXMiwocOHECNKnEixosWLGDNq3Mixo8ePIEOKHEmypMmTKFOqXMmypcuXMGPKnEmzps2bOHPq3Mmzp8+fQIMKHUq0qNGjSJMqXcq0qdOnUKNKnUq1qtWrWGG6Mwfu2zl6D9uBA2cObFai4KSpXduOYbu1a92dDaovG1xUcRV+g7sWW725P+2qxQsXm1mDggnjxWsOcM+00givJQzu4F6+cCs71kkPc2S+hwWeGzw582addiXzpUyw893S0tqevuma9OfXhyGrvht69kxwqgXfXtt439vd0lyt1ey7pvDYxj2jyibwuVrlcPU1F7gLgPfv3wVE/wPZHbx5P8X3fVMMlx7wyd/20RNcK3R5897FR72Pvz+AOBnx5595R8gn3WXLtWaWgAN+B6BS+lDR4IRAUBThhA0CIdxuhMVX0IUY+lfhUbSEOKF+EJVo4oAB+IGddAYpsuKAKA4l44wNPtjQjTj6RwVshMlFEI894qcjUCAW2R8OaIiRiTIJ5SOhkv2p4JmHAw0zJZXm5SBGk5NAWRAxyhCTCRr7ENNkJgVpIkmTTkITUj4q+AeHQGIAAEMAksSAYQB7wiCGmARl4md/AYQikKEAHIqhH8P5VZAb/gUQxw0qHKACm/uwE+KeBgAghpwDUZqpGHkasAKai8aQaaMArP8QwyQghdGfn8MMFIOqvNbJYqABxEBompr2N55Ak8Aagxg3uDohKtgMxtxAdJqn4zCwikFQkvgFcAAMK6gaQ0Fi+KkCr6suCiigqN4Ag3c3eCSGAb7+t48yaKwAiq6ZwhBDGpmIsciAXvIq7ECYFutdHJlsQSivkgy0TCY3MPidlWwZpI8W3+VQUL7ikiqQMvXiBwS+4a4wLBqNaopGJpPQmsm56Q40iabLcpQJrABAUFCZCKc8rMUAiJesn9ruo4+fMYDR80Eka6rJQZ76Byle0w60jncqxEvQrn4aQKvN7/qnXwzvji2QJIACwKmuqnpNULmNDnuRqwckrRDTeuP/OSCACasA5TJMq5CG3SOvC8OTBqmI349qYVlQJsECQOjOKQv6NQA3EAleHMowzSqeTE++wp6SlKlJMmROQu8Bal9EDACavp1QDH5iUtC3/vlM+Z6ciqEp72EwTlDCe6rg5GHcgjdZb7o2qneeMaDxqpizL9u8dwcAwGvsIPe9j/CZvvpuAPTyKn5FO6ONuEFM207Mq/2JF7UKrOpDfaMBqFA9QaFLmQH6F4O3BcNqazkHQua1Aq9FbVDxw5OqoEQ0AYJPegUJHM4atSemiUojydoTMRiCO7cBcFcqKJmD9vG9QjVLWY36y0AMhTMDdC9p81ChdyAnDckBsG1sutmm/8ZXOn1oymvVws8PSgi+cIlvf08iU5mUMUUqaqR9JlzIrlZgO2XEil79ORmsbCcQNW3RAP8ryDDoFq4h6oMQVSIN9ASCN22hbVz7aJ8KJtYoTtHDP0dAWwB0NxDr5a0gYRherkiijJTJ7Xa1KwjaFGYeCPwOACM8SD0yoakAhAEh0EBDHQXiOPPARYEHkQTO+vRBOvqpSY0aiBf784AbhCt2bNMcQVznxJJAA2+G02KmyIiGttEyYZ9ME0ISqQIc3AshWyRkKZ03GB/K0k/fAhShGBioNGSpd4KM2EDIN7qRle8AZARJJtCop0H9zJ0xiCRB6gEDSoLnACnj1A3cWf+QLbisHvu0W+j8NDV3oMI/w5nj+M6JR3MOT3Cy9M8D4tk1goTPIGgIFBcNgq/YYUQMAlyWJAJ2g1YKMp2ZCJd/5JnHWN1gEpkYBqPQtgwiCioTmVDTCrzzSdcg9JQI4WT5yHhG8XEMPwcIXPWgJIY9rW98ekJf9WAWsD1pR2fAHKBG5USMQMVAhgTpqn8KKMmHdi9cMZjavV61UxW07QZQEsxPB0MdhLzwYIXKZ0GE0R8HEINpwaJjuGDwvjRoNHneA4BHNaKMSTQrZTG4wQiVwSwxhAEH4iyIxRBwkEyEoYS4e+nkmnoANO6TTfVIzUH7Yxtp9MYsAFXeQUTZ0IH/WMx35YLrPtCwTzHggBEIMePw/DUrRloxItP0zogOEg19UPGqCaHHMGyhQHdEazBxvMu00jINs2RCrQbBaeP6Y4SB6AOsEKGienWiD88tLCOjeY1atgQeHrZHIO+BjkTe2J8jTWV7icLIWzwz3/74AVrDQQU9zHHf/dLXOwG2StXM84BjVaQet2GPWvpzAOQACRsUmTB4EmDh/8LRZAImcGT8EEb5IidrDuEvfsorYUQp6iLZkMxubIwgAk8nxDb+CT3a0Y5zmMPIY0kyWY7MZCMb2RwP9g4CmkxlJ1eZyUxWD2YIE2UAIIAenZHMiwjTDnpY+cxXfnKXEYDmNqf52M3naIeQNOIOyEhHvq2Vhg69AykVq1jH+0gNZvYMAD9QRzewkUZjBO1nvnS50FteTWs9jBlsgEOhELGzhlXD6bsMCGMZDjV7kGNmIH1aLQq0ToIYDCTSjPrUocbzn20zav1ShNF+vi5mWNygRjdaMgrUNa8HJEd6XFcyjTEHpT0z7LlGWtIJ9nVeJsLqO4e62SHScZ5fNBxH44jTYDGHYL7RlvhGWxqPHhCHfPzrVk/GMBMRtZ+xjaHSmGPAn2nMNM5NGHpPiMAKPG8Z90Jpf/c6z+d2sbRVg/9KiOD7ztHq94r6fN/nVKbHzJ44tD/zDVt8Q9WtNbiBrY3wbic61nepa6YjZXK4pBs8FN9NjuHSGGxo2zYv/04hTt7ySb9G5DBPNF50LWueq4bokgFxRDC+G3C8gtztMAfQCxFnsWCGF1yxDS8C3WigE+IcXVkNOIhcFk13JRtEPgfR1XJi/7CpyD3OhjkQZA5b6Bobc4e6cnRtjnmIhdufIbpEUJ4ctZgFLDI2D2EEclVly1FpfEn1bWyulut2uUMCaYdq2kIPGa4nY/UAc3SQfVTFS0PlZlZMfNKCFwMRpq6hrw20wNL5fVgXOYqRyHXXnjG7ZCPx1Ozhvl27j7X/y6U0ldmQfP3Nl+hU0/lteU5bHC+XxEgDG8xXS2XsvJZDr8VAa3GFQD4PF7lcJtlFl8bg+W14ehCGHqUP/nTMwYvq88Ud7qf5PgCPmS6ThjoPt31Ysw+spxZtQRxa5nKsFTkEqG2r930PRx3uABsg5g610BWVMYHrphYSwX+8URv00HbBh0pm8QqudoCTsWjQJnH40XwDhhfxMWBtgSCogILSYAta9noi+B3Ssg+sJhnxwWCtl3+RMQ3ONxkqtw8y9HDXVxrrN3mq4Q768BnAx4PSUBkDVnOg4RqEoYJJ523mcQBIaBw61hZEZnubtw9dmICR0Q7uBQBr8YB8UQsE//h9E9gXZMgXAHh61zcN2LEYmPGEJdd5axGCrFWD+5BAXCcZNqgWKuhu0kBvDjAcR6h9obcVr2GDArgWVegdn1EZ1fZ6PkiFXHh6RygZ4NdzsCERuEZrYFaIb+iIPvgKmkGDrkWE2md7HvgZ9IYAcLGHgWd799YL3AcdgyF53xeLakEd9ECLukYd9fANl2Z7cPEKlZhvtlcLaMeE3YYKEnEZvGeAXOgOyQVqc9YYTIh/tGaG0XZs+AFqrad5cNEO2mEWQohq+5eLlwGD5ZiCA0GDzIF/x1F59fCCd5Ee+zAahPEiuiYR+ZVwM3d99IYxeJENgjENJlga4WiRfbFr7//oZxqmfrJXabsxkXpokciRDZRnHZRHYNPwcbP2fRFxh3DBbRzykc9Wcgnnc6sFHhTJc+7QDhaJhTHJFyZ5cwondCTXaQgHLRMRcb6GFyZJeCvYhEUnGVPpc6cXGu7whyX3auYBahsHkkk5lhsIYw3BjVoZGThpbctmcsiRleFYkeBgCyDHc2uRlSGplW+JdO3GiRSRX28ZGSpEGC1ZaXmGe5U3aKbHlEUJl55RmI9JlmsJG9hBdNgwZ9TWkUO3l0t5fUgJmpGmawu5cFa5abLGf4BYlEfXFyHpYYaJl8PxCpgWFgQnbbipiteRm7zZm4GXm2uHmpx5miTXhLuBDeTUth3KuZzM2ZzO+ZxCAXwBcAcksTHgMZ3VKYLYeRX6sGf+1RHbYy8h0Z39dRVEQ2IhcZ4l1hHqaRXJlR/ryRFvWDTxuRHvSZ9V0V5mcwogoZ/1w58f4Z/4IQAA+l/xd5035hGdCGEJCp4H+h0RRhU7GB4F6hETmh8V2hEXWjQZGhXzWSMe8aH1qREiahVb0x/oCRIHhKIjmhEnih8pShXh+Z0cMaMiYaPcqZ0N2p86mp0ICp1AGqRCOqREWqRGeqRImqRKuqRM2qRO+qRQGqVSOqUkERAAOw==";
        private string m_strFrom;
        private string m_strTo;
        private string m_strSignature;
        private string m_strSigType;
        private string m_strBaseURL;
        private string m_strSignatureApplied;
        /// <summary>
        /// Errors accumulate across calls and are never cleared by this class, so callers reusing
        /// an instance see earlier messages too.
        /// </summary>
        private List<string> m_lstError = new List<string>();
        static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(LocalSignatureGenerator));

        private bool m_bIncludeBody;
        private string m_strBody;
        private int m_iCustID;
        private string m_strSubject;

        public bool IncludeBody { set { m_bIncludeBody = value; } }
        public int CustomerID { set { m_iCustID = value; } }
        public string Body { set { m_strBody = value; } }
        /// <summary>
        /// Null or empty input falls back to a fixed subject, so the generated Subject header is
        /// never blank once this setter has run; if it is never called, the concatenation yields an
        /// empty Subject header.
        /// </summary>
        public string Subject { set { if (value == "" || value == null) { m_strSubject = "Local Signature Generator"; return; } m_strSubject = value; } }

        public string SignatureType { set{ m_strSigType = value; } }
        /// <summary>
        /// Holds the extracted and image-rewritten body after a successful run, or the raw
        /// extracted text if a later step failed.
        /// </summary>
        public string Signature { get { return m_strSignature; } }
        /// <summary>
        /// Name of the configuration the hook applied, read from the X-MAIL_SIG_CONFIGNAME header
        /// of the returned message.
        /// </summary>
        public string SignatureApplied { get { return m_strSignatureApplied; } }
        public List<string> Error { get { return m_lstError; } }
        public string From { set { m_strFrom = value; } }
        public string To { set { m_strTo = value; } }
        public string BaseURL { set { m_strBaseURL = value; } }

        private void AddError(string strError)
        {
            m_lstError.Add(strError);
        }
        /// <summary>
        /// Returns true only when the hook reported an added signature, no NDR property was set,
        /// the result parsed and a non-empty body was found. Otherwise it returns false and Error
        /// holds the reason.
        /// </summary>
        public bool GenerateLocalSignature(SignatureConfigurationListItem objTempItem)
        {
            bool bRet = false;

            // The header block ends with a blank CRLF line, so the base64 body appended later
            // starts the MIME body section.
            string strMimeHeader = "";
            string strFakeBody = "";
            // Only the exact string "HTML" selects text/html; any other value, including null,
            // builds a text/plain message.
            if (m_strSigType == "HTML")
            {
                strMimeHeader = "Content-Type: text/html; charset=utf-8; \r\n" +
                                           "Content-Transfer-Encoding: base64\r\n" +
                                           "\r\n";
                // When IncludeBody is true, a canned preview body is used and the Body property is
                // ignored; when false, the caller's Body is sent as is.
                if (m_bIncludeBody)
                {
                    strFakeBody = "<div id='SigPreviewStart'>" +
                                "<span style=\"font-family:'Segoe UI',Arial;\">          \r\n" +
"            <br />\r\n" +
"&lt;This is your email signature preview – once you send the email, your text will be inserted here.&gt;\r\n" +
"             <br />\r\n" +
"           </span>\r\n" +
                                "</div > "; ;
                }
                else
                {
                    strFakeBody = m_strBody;
                }
            }
            else
            {
                strMimeHeader = "Content-Type: text/plain; charset=utf-8; \r\n" +
                    "Content-Transfer-Encoding: base64\r\n" +
                    "\r\n";
                if (m_bIncludeBody)
                {
                    strFakeBody = "          \r\n" +
"            Hi,\r\n" +
"            \r\n" +
"            This is my signature preview.\r\n" +
"            \r\n" +
"            \r\n";
                }
                else
                {
                    strFakeBody = m_strBody;
                }
            }
            string strTo;
            // An unset or empty To gets a fixed placeholder address so the To header is never
            // empty; the SMTP envelope in GenerateLS still uses the raw m_strTo.
            if (m_strTo == "" || m_strTo == null)
                strTo = "noone@nowhere.com";
            else
                strTo = m_strTo;

            byte[] bytFakeBody;
            bytFakeBody = System.Text.Encoding.UTF8.GetBytes(strFakeBody);
            // The body is UTF-8 encoded and base64 wrapped with line breaks, matching the
            // Content-Transfer-Encoding header declared above.
            strMimeHeader = strMimeHeader + Convert.ToBase64String(bytFakeBody, Base64FormattingOptions.InsertLineBreaks);
            // From, To and Subject are prepended so they precede Content-Type in the header block.
            strMimeHeader = "From: " + m_strFrom + "\r\n" +
                                        "To: " + strTo + "\r\n" +
                                        "Subject: " + m_strSubject + "\r\n" +
                                        strMimeHeader;

            // The whole message text, headers and base64 body, becomes one UTF-8 stream. Both
            // EmailMessage.Create and the hook read from it.
            MemoryStream objMemorySource = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(strMimeHeader));
            objMemorySource.Seek(0, SeekOrigin.Begin);

            EmailMessage objEmailMessage;
            objEmailMessage = EmailMessage.Create(objMemorySource);
            #region Test_To_CC_BCC_Remove
            // Rewinds after EmailMessage.Create has read the stream so the hook can read the raw
            // message again from the start.
            objMemorySource.Seek(0, SeekOrigin.Begin);
            #endregion

            // A null configuration item is reported only after the message has been built, and no
            // hook processing happens.
            if (objTempItem == null)
            {
                this.AddError("Failed to load the signature configuration object");
                m_log.Error("GetSignaturePreviewHTML:Failed to load the signature configuration object");
                return bRet;
            }

            bRet = GenerateLS(objTempItem.SignatureConfigObject, objEmailMessage, objMemorySource);

            

            return bRet;

        }
        /// <summary>
        /// Runs the signature hook for the sender and turns its output stream into Signature. Every
        /// failure path adds an Error entry and returns false.
        /// </summary>
        private bool GenerateLS(SignatureConfigurationCache objConfig, EmailMessage mMailMessage, Stream stIn)
        {
            bool bRet = false;
            Stream stOut = new MemoryStream();
            // Envelope properties use the raw From and To values; a null To is stored as null
            // here.
            Dictionary<string, string> EmailProperties = new Dictionary<string, string>();
            EmailHeaders headers;
            string strModeratedBy = "";
            EmailProperties.Add("SMTPFROM", m_strFrom);
            EmailProperties.Add("SMTPRCPTTO", m_strTo);

            List<string> lstTerminatedBy = new List<string>();
            headers = new SELSARIO.MailSignatureEmailHeaders.EmailHeaders();
            headers.EmailProperties = EmailProperties;

            headers.Add("From", m_strFrom);
            headers.Add("To", m_strTo);
            headers.Add("Subject", m_strSubject);

            // Only senders the signature directory recognises are processed. The call also fills
            // lstTerminatedBy and strModeratedBy, which are passed on to ProcessEmail.
            if (objConfig.SignatureDirectory.IsInternalUser(m_strFrom, ref lstTerminatedBy, ref strModeratedBy))
            {

                MailSignatureHook objHook = new MailSignatureHook(objConfig);
                m_log.Info("Attemping Signature for:" + m_strFrom + ":" + strModeratedBy);
                SIGNATURE_STATUS iRes;

                SentItem objItem = new SentItem();

                // headers, mMailMessage, stOut and objItem are passed by ref, so the hook can
                // replace them. stOut is the stream that ProcessReturnMemoryStream later reads.
                iRes = objHook.ProcessEmail(ref headers, ref mMailMessage, stIn, strModeratedBy, lstTerminatedBy, ref stOut, ref objItem);

                // Any status other than STATUS_SIGANTUREADDED ends the run, and the status name is
                // included in the error text.
                if (iRes != SIGNATURE_STATUS.STATUS_SIGANTUREADDED)
                {
                    AddError("A Signature was not applied:" + iRes.ToString());
                    m_log.Error("LocalSignatureGenerator:ProcessEmail returns an error:" + iRes.ToString());
                    return bRet;
                }

                string strProperty;
                strProperty = "X-SELSARIO-NDR";
           
                const string strPropNDR = "X-SELSARIO-NDRMessage";
                // The hook signals a rejection through the X-SELSARIO-NDR property. Its message,
                // or a default text if X-SELSARIO-NDRMessage is absent, becomes the error and no
                // body is extracted.
                if (headers.EmailProperties.ContainsKey(strProperty))
                {
                    m_log.Info("LocalSignatureGenerator:Detected:" + strProperty);
                    string strNDRMessage = "";
                    if (headers.EmailProperties.ContainsKey(strPropNDR) == true)
                        strNDRMessage = headers.EmailProperties[strPropNDR];
                    else
                        strNDRMessage = "Message rejected due to Mail Signature detected NDR return property.";
                    AddError("A Signature was not applied:" + strNDRMessage);
                    return bRet;
                }
                //// return the sucessful item
                if (stOut != null)
                    bRet = ProcessReturnMemoryStream(stOut, objConfig, headers);
                else
                {
                    AddError("An error occured processing the signature:Invalid stream");
                    m_log.Error("LocalSignatureGenerator:DoSig returned an empty stream");
                }
                    return bRet;
            }
            // Reached only when IsInternalUser returned false.
            AddError("An error occured processing the signature:The user is not a valid sender:" + m_strFrom);
            m_log.Error("LocalSignatureGenerator:IsInternaluser returned not a valid user:" + m_strFrom);
            return bRet;

        }
        /// <summary>
        /// Regex callback for one matched img tag. If the parser holds an image for the cid, the
        /// image is stored for the customer and a new tag pointing at BaseURL +
        /// "LocalSignatures/ImagesEx/{custID}/{key}" is returned; otherwise the matched tag is
        /// returned unchanged.
        /// </summary>
        private string ReplaceCID(Match m, MimeParser objParser)
        {
            string strRet = m.ToString();
     
            string strCID;
            MimeParts objImage;
            string strImageB64 = "";
    
            // The named group "cid" comes from the pattern in ProcessImageTagsRegex; for
            // src="cid:img_1" it is "img_1".
            strCID = m.Groups["cid"].ToString();
            objImage = objParser.GetImageDataByCID(strCID);
            if (objImage != null)
            {
                // The raw image bytes are turned into a string with the system default encoding,
                // and that string is what GetImageExtention and AddImage receive.
                strImageB64 = System.Text.Encoding.Default.GetString(objImage.RawData);
                var strExt = StringTools.GetImageExtention(strImageB64);
                var strImageKey = LocalSignatureImageLibrary.AddImage(m_iCustID, strImageB64, strExt); //need to pass back file format
                var strSrc = m_strBaseURL + "LocalSignatures/ImagesEx/" + m_iCustID.ToString() + "/" + strImageKey;
                     
                strImageB64 = "src='" + strSrc + "'";
                // The replacement keeps only src, so alt and style attributes from the matched tag
                // are dropped. For customer 42 and key K, the result is <img
                // src='BASE/LocalSignatures/ImagesEx/42/K' />.
                strImageB64 = "<img " + strImageB64 + " />";
                return strImageB64;

            }
            return strRet;
        }
        /// <summary>
        /// Rewrites every cid img tag in m_strSignature through ReplaceCID and always returns true,
        /// even when some cids were not found.
        /// </summary>
        private bool ProcessImageTagsRegex(MimeParser objParser)
        {
            // Matches tags such as <img alt="logo" src="cid:img_1" style="width:10px" /> with alt
            // and style optional, in that order only, and src quoted with single, double or no
            // quotes. Tags with other attributes or a different order are not matched.
            string strPattern = @"<img( alt=""[a-zA-Z0-9 _-]*""|) src=(""|'){0,1}cid:(?<cid>[0-9a-zA-Z_-]*)(""|'){0,1}( style=""[a-zA-Z0-9:; _-]*""|) />";
         
            // Only writes each match to the console; the replacement below does not depend on this
            // loop.
            foreach (Match match in Regex.Matches(m_strSignature, strPattern))
            {
                Console.WriteLine("Found '{0}' at position {1}",match.Value, match.Index);
            }
            var regex = new Regex(strPattern);

            m_strSignature = regex.Replace(m_strSignature, match => ReplaceCID(match, objParser));
            return true;
        }
        /// <summary>
        /// Turns every occurrence of "service.svc" inside the matched tag into the absolute
        /// outlook.office.com OWA URL. objParser is not used.
        /// </summary>
        private string ReplaceOWAServiceCID(Match m, MimeParser objParser)
        {
                                string strRet = m.ToString().Replace("service.svc", "https://outlook.office.com/owa/service.svc");
                                return strRet;
        }
        /// <summary>
        /// Makes OWA GetFileAttachment image sources absolute so they resolve outside OWA, and
        /// always returns true.
        /// </summary>
        private bool ProcessReplyImageTagsRegex(MimeParser objParser)
        {
            // Matches an img tag whose src starts with service.svc/s/GetFileAttachment?, for
            // example <img alt="x" src="service.svc/s/GetFileAttachment?id=1&amp;X=2">. Only the
            // listed characters may appear in the attributes and query string.
            string strPattern = @"<img [0-9a-zA-Z_"":= ]* src=""(service.svc/s/GetFileAttachment\?[0-9a-zA-Z=%&;\-_=.]*)""[0-9a-zA-Z_"":= ;-]*>";

            foreach (Match match in Regex.Matches(m_strSignature, strPattern))
            {
                Console.WriteLine("Found '{0}' at position {1}", match.Value, match.Index);
            }
            var regex = new Regex(strPattern);

            m_strSignature = regex.Replace(m_strSignature, match => ReplaceOWAServiceCID(match, objParser));
            return true;
        }
        /// <summary>
        /// Earlier string-search alternative to ProcessImageTagsRegex. It walks m_strSignature for
        /// strFind, resolves each cid to a hosted URL and returns false as soon as one cid has no
        /// image in the parser.
        /// </summary>
        private bool ProcessImageTags(MimeParser objParser, string strFind)
        {
            string strWork;
            string strRetString;
            string strCID;
            MimeParts objImage;
            string strImageB64 = "";
            int idx = 0;
            int x = 0;
            strWork = m_strSignature;
            do
            {
                // The search restarts from the last found index. Because the found text is
                // replaced in strWork, the next search from the same index finds the following
                // occurrence.
                idx = strWork.IndexOf(strFind, idx);
                if (idx != -1)
                {
                    // Have an image
                    string strTemp = strWork.Substring(idx);
                    // Reads the src value from the remainder of the string; surrounding single
                    // quotes are stripped next.
                    strRetString = StringTools.GetNamedParam("src=", strTemp);
                    if (strRetString.StartsWith("'"))
                        strRetString = strRetString.Substring(1);
                    if (strRetString.EndsWith("'"))
                        strRetString = strRetString.Substring(0, strRetString.Length - 1);
                    // Drops the first four characters, the "cid:" prefix, so 'cid:logo1' becomes
                    // logo1.
                    strCID = strRetString.Substring(4);
                    objImage = objParser.GetImageDataByCID(strCID);
                    if (objImage != null)
                    {
                        strImageB64 = System.Text.Encoding.Default.GetString(objImage.RawData);
                        var strExt = StringTools.GetImageExtention(strImageB64); //need to pass back file format                        
                        var strImageKey = LocalSignatureImageLibrary.AddImage(m_iCustID, strImageB64, strExt); //need to pass back file format                        
                        var strSrc = m_strBaseURL + "LocalSignatures/ImagesEx/" + m_iCustID.ToString() + "/" + strImageKey;                        
                        strImageB64 = "src='" + strSrc + "'";
                    }
                    else
                    {
                        strImageB64 = "";
                        strImageB64 = "src=\"data:image/gif;base64," + m_strQIMG + "\"";
                        m_log.Error("LocalSignatureGenerator:The image was not found in the parser:" + strCID);
                        return false;
                    }
                    // Replaces every occurrence of strFind + cid at once, so repeated uses of the
                    // same image are rewritten in one pass.
                    strWork = strWork.Replace(strFind + strCID, strImageB64);
                }
                if (x > 1000)
                {
                    m_log.Error("LocalSignatureGenerator:InfinateLoop detected existing image search");
                    return false;
                }
            }
            while (idx != -1);
            m_strSignature = strWork;
            return true;
        }


        /// <summary>
        /// Returns the value of the first header line named strVariable, matched case-insensitively
        /// at the start of the data or after a newline, or "" if no such line exists.
        /// </summary>
        private string GetHeaderVariableFrom(string strVariable, string strData)
        {
            // Used to search outlook mime headers for variables
            /*
MIME-Version: 1.0
X-MAIL_SIG_PERF: 13
X-MAIL_SIG_REIN: 1
X-MAIL_SIG_CONFIGNAME: MMMM
Content-Type: multipart/alternative; 
	boundary="_--------------------ALT2838221384"
    */
            string strRet = "";
            // The header name is inserted into the pattern as is, and the value runs up to the
            // next CR or LF.
            Regex re = new Regex("(^|\\n)" + strVariable + ":[^\\r\\n]*", RegexOptions.IgnoreCase);
            Match m = re.Match(strData);
            if (m.Success == true)
            {
                // Trim removes the leading newline captured by the pattern. The substring then
                // skips the name plus two characters, the colon and one space, so
                // "\nX-MAIL_SIG_CONFIGNAME: MMMM" yields "MMMM".
                strRet = m.Value.Trim().Substring(strVariable.Length + 2);
                return strRet;
            }
            return strRet;
        }
        /// <summary>
        /// Parses the hook output, records the applied configuration name and puts the matching
        /// body into m_strSignature, then rewrites its image tags.
        /// </summary>
        private bool ProcessReturnMemoryStream(Stream stReturn, SignatureConfigurationCache objConfig, EmailHeaders pEmailHeaders)
        {
            bool bRet = false;
            stReturn.Seek(0, SeekOrigin.Begin);
            string strDebugState;
            // A string copy of the whole output is kept for the header lookup below and for
            // logging when parsing or extraction fails.
            byte[] bytSource = EmailTools.ByteArrayFromStream(stReturn);
            strDebugState = System.Text.Encoding.Default.GetString(bytSource);
            // Rewinds again after the byte copy so the parser reads the message from its start.
            stReturn.Seek(0, SeekOrigin.Begin);
            MimeParser objParser = new MimeParser(objConfig);
            // pEmailHeaders is passed by ref, so the parser and the body getters can update the
            // headers object that GenerateLS also holds.
            objParser.ParseInputStream(stReturn, ref pEmailHeaders);
            if (objParser.InError == true)
            {
                m_log.Error("LocalSignatureGenerator:The parser has failed to parse the return stream");
                m_log.Error(strDebugState);
                this.AddError("An error occured processing the signature:The parser threw an error");
                return bRet;
            }
            m_strSignatureApplied = GetHeaderVariableFrom("X-MAIL_SIG_CONFIGNAME", strDebugState);

            // The body type follows SignatureType: HTML requests the HTML part and anything else
            // the plain part.
            if (m_strSigType == "HTML")
                m_strSignature = objParser.GetHTMLBodyCommon(ref pEmailHeaders);
            else
                m_strSignature = objParser.GetPlainBodyCommon(ref pEmailHeaders);

            // If the requested part is empty, the HTML part is tried; only when both are empty is
            // the run reported as failed.
            if (m_strSignature == "")
            {
                m_strSignature = objParser.GetHTMLBodyCommon(ref pEmailHeaders); // always fallback to HTML

                if (m_strSignature == "")
                {
                    m_log.Error("GenerateLocal:The signatureis empty");
                    m_log.Error(strDebugState);
                    this.AddError("An error occured processing the signature:The returned HTML is empty");
                    return bRet;
                }
                m_log.Info("GenerateLocal:Plain is empty but found HTML");
            }
            // Image rewriting runs after extraction because it edits m_strSignature in place; cid
            // tags are resolved first, then OWA attachment links.
            if (!ProcessImageTagsRegex(objParser))
                return false;
            if (!ProcessReplyImageTagsRegex(objParser))
                return false;
            return true;
        }


        /// <summary>
        /// Wraps the given HTML in a placeholder group configuration: signature ID -1, fixed names,
        /// main-only type, an empty plain signature and insertion into every email at the reply
        /// position. objCache is passed by ref, but this method does not reassign it.
        /// </summary>
        private SignatureConfiguration GetSignatureObject(ref SignatureConfigurationCache objCache, string strHTML)
        {
            MailSignature objSignatureTemp;
            string strPlainSignature = "";
            SignatureConfiguration TempConfig = new SignatureConfiguration(objCache);
            objSignatureTemp = new MailSignature();
            TempConfig.SignatureID = -1;
            TempConfig.SignatureName = "LocalSignature";
            TempConfig.ConfigType = SIGCONFIG_TYPE.SIGCONFIG_GROUP;
            TempConfig.RuleName = "NoRule";
            TempConfig.GroupName = "NoUser";

            // load the signature
            objSignatureTemp.SignatureName = "NoName";
            objSignatureTemp.InsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_ALL;
            objSignatureTemp.InsertPosition = EMAIL_INSERT_POSITION.INSERT_REPLY;

            TempConfig.MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINONLY;
            // Process the html signatures
            objSignatureTemp.HTMLSignature = strHTML;
            objSignatureTemp.PlainSignature = strPlainSignature;

            TempConfig.SetMainSignature(objSignatureTemp);

            return TempConfig;
        }
    }
}
