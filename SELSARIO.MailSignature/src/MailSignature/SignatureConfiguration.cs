/*
 * Holds one signature configuration and decides which of its signatures go on a message.
 * EvaluateMailSignatures builds the answer from the main signature and the linked sub-signatures,
 * kept in the order they were added, and DoesSubSignatureApply tests each sub-signature's
 * condition. Recipient, rule and formula conditions are answered by the owning cache, while group
 * conditions only look in the sender's group list passed in by the caller. The settings and
 * signatures travel through GetObjectData and the serialization constructor, but the cache does
 * not, so it must be assigned before a configuration with those sub-signature conditions is
 * evaluated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// One signature configuration: how it is selected (rule or group), its main signature and the
    /// linked sub-signatures, and which of them apply to a message.
    /// </summary>
    [Serializable]
    public class SignatureConfiguration : ISerializable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SignatureConfiguration));

        private int m_iSignatureID;
        private string m_strSignatureName = "";
        private SIGCONFIG_TYPE m_eConfigType = SIGCONFIG_TYPE.SIGCONFIG_GROUP;
        private string m_strRuleName = "";
        private string m_strGroupName = "";
        /// <summary>
        /// The default is main-only, so a new configuration returns at most its main signature and
        /// never tests a sub-signature condition.
        /// </summary>
        private SIGNATURECONFIGURATION_TYPE m_eMainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINONLY;
        private bool m_bConvertPlainTextToHTML = false;
        /// <summary>
        /// May stay null; SetMainSignature is the only setter, and a null main signature is skipped
        /// when evaluating.
        /// </summary>
        private MailSignature m_objMainSignature;
        /// <summary>
        /// Created empty so AddSubSignature works on a new instance; after deserialization it is
        /// the list that was stored.
        /// </summary>
        private List<MailSignature> m_lstSubSignatures = new List<MailSignature>();
        // Owning cache, used for rules, formulas and domains. Not serialised: the owner sets it
        // again after loading (SignatureConfigurationListItem.DeserialiseJSONInit).
        private SignatureConfigurationCache m_objCache;

        public SignatureConfiguration(SignatureConfigurationCache objCache)
        {
            m_objCache = objCache;
        }

        /// <summary>
        /// Deserialization constructor; the keys must match those written in GetObjectData.
        /// </summary>
        public SignatureConfiguration(SerializationInfo info, StreamingContext ctxt)
        {
            // SerializationInfo.GetValue throws a SerializationException for a name it does not
            // hold, so renaming a key here or in GetObjectData breaks reading data written under
            // the old name; m_objCache is left null.
            m_iSignatureID = (int)info.GetValue("m_iSignatureID", typeof(int));
            m_strSignatureName = (string)info.GetValue("m_strSignatureName", typeof(string));
            m_eConfigType = (SIGCONFIG_TYPE)info.GetValue("m_eConfigType", typeof(SIGCONFIG_TYPE));
            m_strRuleName = (string)info.GetValue("m_strRuleName", typeof(string));
            m_strGroupName = (string)info.GetValue("m_strGroupName", typeof(string));
            m_eMainSignatureConfigurationType = (SIGNATURECONFIGURATION_TYPE)info.GetValue("m_eMainSignatureConfigurationType", typeof(SIGNATURECONFIGURATION_TYPE));
            m_bConvertPlainTextToHTML = (bool)info.GetValue("m_bConvertPlainTextToHTML", typeof(bool));
            m_objMainSignature = (MailSignature)info.GetValue("m_objMainSignature", typeof(MailSignature));
            m_lstSubSignatures = (List<MailSignature>)info.GetValue("m_lstSubSignatures", typeof(List<MailSignature>));
        }

        /// <summary>
        /// The cache is left out on purpose, so a round trip keeps every setting and signature but
        /// loses the link to the owner.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_iSignatureID", m_iSignatureID);
            info.AddValue("m_strSignatureName", m_strSignatureName);
            info.AddValue("m_eConfigType", m_eConfigType);
            info.AddValue("m_strRuleName", m_strRuleName);
            info.AddValue("m_strGroupName", m_strGroupName);
            info.AddValue("m_eMainSignatureConfigurationType", m_eMainSignatureConfigurationType);
            info.AddValue("m_bConvertPlainTextToHTML", m_bConvertPlainTextToHTML);
            info.AddValue("m_objMainSignature", m_objMainSignature);
            info.AddValue("m_lstSubSignatures", m_lstSubSignatures);
        }

        public int SignatureID
        {
            get { return m_iSignatureID; }
            set { m_iSignatureID = value; }
        }

        public string SignatureName
        {
            get { return m_strSignatureName; }
            set { m_strSignatureName = value; }
        }

        public SIGCONFIG_TYPE ConfigType
        {
            get { return m_eConfigType; }
            set { m_eConfigType = value; }
        }

        public string RuleName
        {
            get { return m_strRuleName; }
            set { m_strRuleName = value; }
        }

        public string GroupName
        {
            get { return m_strGroupName; }
            set { m_strGroupName = value; }
        }

        public SIGNATURECONFIGURATION_TYPE MainSignatureConfigurationType
        {
            get { return m_eMainSignatureConfigurationType; }
            set { m_eMainSignatureConfigurationType = value; }
        }

        public bool ConvertPlainTextToHTML
        {
            get { return m_bConvertPlainTextToHTML; }
            set { m_bConvertPlainTextToHTML = value; }
        }

        /// <summary>
        /// Read-only here; use SetMainSignature to change it.
        /// </summary>
        public MailSignature MainSignature
        {
            get { return m_objMainSignature; }
        }

        public SignatureConfigurationCache SignatureConfigurationCache
        {
            get { return m_objCache; }
            set { m_objCache = value; }
        }

        public void SetMainSignature(MailSignature objSignature)
        {
            m_objMainSignature = objSignature;
        }

        /// <summary>
        /// Sub-signatures are kept in the order they are linked, which is the order they are added
        /// to the message.
        /// </summary>
        public void AddSubSignature(MailSignature objSignature)
        {
            m_lstSubSignatures.Add(objSignature);
        }

        /// <summary>
        /// Returns the signatures to add to this message: the main signature (unless the
        /// configuration is linked-only) followed by the linked sub-signatures whose condition
        /// holds (unless main-only). Never null; an empty list means no signature.
        /// </summary>
        public List<MailSignature> EvaluateMailSignatures(ref EmailHeaders pEmailHeaders, List<string> lstUserGroups)
        {
            // A new list on every call, so the caller may change it without touching this
            // configuration.
            List<MailSignature> lstReturn = new List<MailSignature>();

            log.Debug("EvaluateMailSignatures:START:" + m_strSignatureName + ":" + m_eMainSignatureConfigurationType);

            // For example, MAINONLY returns just the main signature, MAINANDLINKED returns it
            // followed by the sub-signatures that apply, and LINKEDONLY never includes it even
            // when one is set.
            if (m_eMainSignatureConfigurationType != SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_LINKEDONLY && m_objMainSignature != null)
            {
                lstReturn.Add(m_objMainSignature);
            }

            // Any other configuration type skips this loop, so neither the cache nor the group
            // list is used for it.
            if (m_eMainSignatureConfigurationType == SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINANDLINKED ||
                m_eMainSignatureConfigurationType == SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_LINKEDONLY)
            {
                // Each sub-signature is tested on its own and nothing is de-duplicated, so one
                // added twice can be returned twice.
                foreach (MailSignature objSub in m_lstSubSignatures)
                {
                    if (DoesSubSignatureApply(objSub, ref pEmailHeaders, lstUserGroups))
                    {
                        log.Debug("EvaluateMailSignatures:Added sub signature:" + objSub.SignatureName);
                        lstReturn.Add(objSub);
                    }
                }
            }

            log.Debug("EvaluateMailSignatures:END:" + lstReturn.Count);
            return lstReturn;
        }

        /// <summary>
        /// Every case returns at once; only the internal, external, rule and formula cases use
        /// m_objCache, so only those need the cache to be set.
        /// </summary>
        private bool DoesSubSignatureApply(MailSignature objSub, ref EmailHeaders pEmailHeaders, List<string> lstUserGroups)
        {
            switch (objSub.SubSignatureType)
            {
                case SUBSIGBATURE_TYPE.SubSig_All:
                    return true;
                case SUBSIGBATURE_TYPE.SubSig_InternalUsers:
                    // The true argument asks about internal recipients and the false one below
                    // about external ones; both use the cache's accepted domains plus its
                    // other-domains metadata string.
                    return EmailTools.IsAnyRecipientInternalExternal(ref pEmailHeaders, true, m_objCache.AcceptedDomains, m_objCache.GetMetaDataString(META_DATA_TYPE.META_DATA_OTHERDOMAINS));
                case SUBSIGBATURE_TYPE.SubSig_ExternalUsers:
                    return EmailTools.IsAnyRecipientInternalExternal(ref pEmailHeaders, false, m_objCache.AcceptedDomains, m_objCache.GetMetaDataString(META_DATA_TYPE.META_DATA_OTHERDOMAINS));
                case SUBSIGBATURE_TYPE.SubSig_Rule:
                    // The rule is named on the sub-signature and looked up and run by the cache,
                    // while the formula case passes the formula text itself.
                    return m_objCache.DoesRuleEvaluateToTrue(objSub.SubSignatureRuleName, ref pEmailHeaders);
                case SUBSIGBATURE_TYPE.SubSig_NotesFormula:
                    return m_objCache.DoesFormulaEvaluateToTrue(objSub.SubSignatureFormula, ref pEmailHeaders);
                // Group membership uses List.Contains, case-sensitive like the configuration's own
                // group selection.
                case SUBSIGBATURE_TYPE.SubSig_SenderMemberOfAddresBookGroup:
                    // lstUserGroups must not be null for the two group types; a group named
                    // "Sales" does not match "sales" in the list.
                    return lstUserGroups.Contains(objSub.SubSignatureSenderSelectionGroup);
                case SUBSIGBATURE_TYPE.SubSig_SenderNOTMemberOfAddresBookGroup:
                    return !lstUserGroups.Contains(objSub.SubSignatureSenderSelectionGroup);
                default:
                    // An unknown type is logged and counts as not applying, so the sub-signature
                    // is left off rather than failing the whole evaluation.
                    log.Warn("EvaluateMailSignatures:Unsupported sub signature type:" + objSub.SubSignatureType + ":" + objSub.SignatureName);
                    return false;
            }
        }
    }
}
