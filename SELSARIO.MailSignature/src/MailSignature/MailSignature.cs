/*
 * Holds one signature definition: its HTML and plain-text bodies, its name, and the settings used
 * to choose it as a sub-signature (type, rule name, formula, sender group). It also records where
 * and into which messages the signature is inserted, plus a header code, a modifier name and its
 * embedded images. The class implements ISerializable, so the deserialization constructor and
 * GetObjectData must read and write the same set of names, and a field added to one must be added
 * to the other. Images are built through AddImage, which appends to the list that the Images
 * property exposes directly.
 */
using SELSARIO.MailSignatureEnumerations;

namespace SELSARIO.MailSignature
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [System.Serializable]
    public class MailSignature : ISerializable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MailSignature));

        /// <summary>
        /// Has no initialiser, so a signature from the parameterless constructor holds the enum's
        /// zero value until this is set.
        /// </summary>
        private SUBSIGBATURE_TYPE m_SubSigType;
        private string m_strHTMLSignature = "";
        private string m_strPlainSignature = "";
        private string m_strSignatureName = "";
        private string m_strSubSignatureRule = "";
        private string m_strSubSignatureFormula = "";
        private string m_strSubSignatureSenderSelectionGroup = "";
        /// <summary>
        /// Images returns this same list, so changes callers make to it change the signature.
        /// </summary>
        private List<SignatureImage> m_lstImages = new List<SignatureImage>();
        /// <summary>
        /// These defaults apply only to objects from the parameterless constructor; deserialization
        /// overwrites both.
        /// </summary>
        private EMAIL_INSERT_TYPE m_enumInsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_ALL;
        private EMAIL_INSERT_POSITION m_enumInsertPosition = EMAIL_INSERT_POSITION.INSERT_REPLY;

        private string m_strModifierName = "";
        private string m_strHeaderCode = "";

        public MailSignature()
        {

        }


        /// <summary>
        /// Deserialization constructor that reads each value by the name GetObjectData writes.
        /// SerializationInfo.GetValue throws when a name is absent, so every name listed here must
        /// be present in the stored data.
        /// </summary>
        public MailSignature(SerializationInfo info, StreamingContext ctxt)
        {
            //Get the values from info and assign them to the appropriate properties
            m_strHTMLSignature = (string)info.GetValue("m_strHTMLSignature", typeof(string));
            m_strPlainSignature = (string)info.GetValue("m_strPlainSignature", typeof(string));
            m_strSignatureName = (string)info.GetValue("m_strSignatureName", typeof(string));
            m_SubSigType = (SUBSIGBATURE_TYPE)info.GetValue("m_SubSigType", typeof(SUBSIGBATURE_TYPE));
            m_strSubSignatureRule = (string)info.GetValue("m_strSubSignatureRule", typeof(string));
            m_strSubSignatureFormula = (string)info.GetValue("m_strSubSignatureFormula", typeof(string));
            m_lstImages = (List<SignatureImage>)info.GetValue("m_lstImages", typeof(List<SignatureImage>));
            m_enumInsertType = (EMAIL_INSERT_TYPE)info.GetValue("m_enumInsertType", typeof(EMAIL_INSERT_TYPE));
            m_enumInsertPosition = (EMAIL_INSERT_POSITION)info.GetValue("m_enumInsertPosition", typeof(EMAIL_INSERT_POSITION));
            m_strSubSignatureSenderSelectionGroup = (string)info.GetValue("m_strSubSignatureSenderSelectionGroup", typeof(string));
            m_strHeaderCode = (string)info.GetValue("m_strHeaderCode", typeof(string));
            m_strModifierName = (string)info.GetValue("m_strModifierName", typeof(string));
        }
        /// <summary>
        /// Writes every field under its own name. The order differs from the constructor's reads,
        /// which is harmless because values are looked up by name.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // Serialize the values you need to transfer.
            info.AddValue("m_strHTMLSignature", this.m_strHTMLSignature);
            info.AddValue("m_strPlainSignature", this.m_strPlainSignature);
            info.AddValue("m_strSignatureName", this.m_strSignatureName);
            info.AddValue("m_SubSigType", this.m_SubSigType);
            info.AddValue("m_strSubSignatureRule", this.m_strSubSignatureRule);
            info.AddValue("m_strSubSignatureFormula", this.m_strSubSignatureFormula);
            info.AddValue("m_lstImages", this.m_lstImages);
            info.AddValue("m_enumInsertType", this.m_enumInsertType);
            info.AddValue("m_enumInsertPosition", this.m_enumInsertPosition);
            info.AddValue("m_strSubSignatureSenderSelectionGroup", this.m_strSubSignatureSenderSelectionGroup);
            info.AddValue("m_strModifierName", this.m_strModifierName);
            info.AddValue("m_strHeaderCode", this.m_strHeaderCode);
        }



        public string ModifierName
        {
            get { return m_strModifierName; }
            set { m_strModifierName = value; }
        }
        public string HeaderCode
        {
            get { return m_strHeaderCode; }
            set { m_strHeaderCode = value; }
        }
        /// <summary>
        /// The property has no setter but returns the live list, so entries can still be added or
        /// removed through it.
        /// </summary>
        public List<SignatureImage> Images
        {
            get
            {
                return m_lstImages;
            }

        }
        /// <summary>
        /// Creates an image from the given parts, appends it to this signature's list and returns
        /// the same object, so the caller can go on using it, for example its ContentID.
        /// </summary>
        public SignatureImage AddImage(string strImageType, string strImageName, string strContentID, string strImageData, byte[] bRawData)
        {
            SignatureImage objImg = new SignatureImage();
            objImg.ImageData = strImageData;
            objImg.ImageName = strImageName;
            objImg.ImageType = strImageType;
            objImg.ContentID = strContentID;
            objImg.RawData = bRawData;
            m_lstImages.Add(objImg);
            return objImg;
        }
        public SUBSIGBATURE_TYPE SubSignatureType
        {
            get { return m_SubSigType; }
            set { m_SubSigType = value; }
        }
        public string SubSignatureRuleName
        {
            get { return m_strSubSignatureRule; }
            set { m_strSubSignatureRule = value; }
        }
        public string SubSignatureFormula
        {
            get { return m_strSubSignatureFormula; }
            set { m_strSubSignatureFormula = value; }
        }
        public string SubSignatureSenderSelectionGroup
        {
            get { return m_strSubSignatureSenderSelectionGroup; }
            set { m_strSubSignatureSenderSelectionGroup = value; }
        }
        public EMAIL_INSERT_TYPE InsertType
        {
            get { return m_enumInsertType; }
            set { m_enumInsertType = value; }
        }
        public EMAIL_INSERT_POSITION InsertPosition
        {
            get { return m_enumInsertPosition; }
            set { m_enumInsertPosition = value; }
        }
        public string HTMLSignature
        {
            get
            {
                return m_strHTMLSignature;
            }
            set
            {
                m_strHTMLSignature = value;
            }
        }
        public string PlainSignature
        {
            get
            {
                return m_strPlainSignature;
            }
            set
            {
                m_strPlainSignature = value;
            }
        }
        public string SignatureName
        {
            get
            {
                return m_strSignatureName;
            }
            set
            {
                m_strSignatureName = value;
            }
        }
    }
}
