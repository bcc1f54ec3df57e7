/*
 * Describes one regex rewrite rule used by EmailModifier. It holds an order number, which is the
 * key EmailModifier stores the rule under, and a type code that decides whether the rule targets
 * headers or the body. It also holds the header name for header rules, the pattern and the
 * replacement text. Each field is serialized under its own name through ISerializable.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace SELSARIO.MailSignature
{
    [Serializable]
    public class EmailModifierItem : ISerializable
    {
        #region Class Variables
        private static readonly log4net.ILog m_log =
         log4net.LogManager.GetLogger(typeof(EmailModifier));
        private int m_iOrderNumber;
        private String m_strModifierType;
        private String m_strOtherField;
        private String m_strModifierRegex;
        private String m_strReplaceText;
        #endregion //Class Variables

        #region Constructor
        /// <summary>
        /// Leaves every string null and OrderNumber at zero. A null type matches neither O nor B,
        /// so the rule has no effect until its properties are set.
        /// </summary>
        public EmailModifierItem()
        {

        }
     #endregion //Constructor

        #region Methods
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_iOrderNumber", this.m_iOrderNumber);
            info.AddValue("m_strModifierType", this.m_strModifierType);
            info.AddValue("m_strOtherField", this.m_strOtherField);
            info.AddValue("m_strModifierRegex", this.m_strModifierRegex);
            info.AddValue("m_strReplaceText", this.m_strReplaceText);
        }
        /// <summary>
        /// Reads back the five keys written by GetObjectData. SerializationInfo.GetValue throws on
        /// a missing key, so both methods must keep the same names.
        /// </summary>
        public EmailModifierItem(SerializationInfo info, StreamingContext ctxt)
        {
            this.m_iOrderNumber = (int)info.GetValue("m_iOrderNumber", typeof(int));
            this.m_strModifierType = (String)info.GetValue("m_strModifierType", typeof(String));
            this.m_strOtherField = (String)info.GetValue("m_strOtherField", typeof(String));
            this.m_strModifierRegex = (String)info.GetValue("m_strModifierRegex", typeof(String));
            this.m_strReplaceText = (String)info.GetValue("m_strReplaceText", typeof(String));
        }
        #endregion // Methods
        #region Properties
        public String ModifierType
        {
            get { return m_strModifierType; }
            set { m_strModifierType = value; }
        }
        public String OtherField
        {
            get { return m_strOtherField; }
            set { m_strOtherField = value; }
        }
        public String ModifierRegex
        {
            get { return m_strModifierRegex; }
            set { m_strModifierRegex = value; }
        }
        public String ReplaceText
        {
            get { return m_strReplaceText; }
            set { m_strReplaceText = value; }
        }
        /// <summary>
        /// Changing OrderNumber after AddItem does not move the item to a new dictionary key.
        /// </summary>
        public int OrderNumber
        {
            get { return m_iOrderNumber; }
            set { m_iOrderNumber = value; }
        }
        #endregion // Properties
    }
}
