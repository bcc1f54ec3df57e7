/*
 * Holds a named set of regex rewrite rules and applies them either to the values of named email
 * headers or to a body string. Rules go in through AddItem, keyed by their OrderNumber. Each apply
 * method uses only the rules with its own type code, O for headers and B for body, and ignores the
 * rest. A rule that fails is logged and skipped, so one bad pattern does not stop the other rules.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace SELSARIO.MailSignature
{
    [Serializable]
    public class EmailModifier : ISerializable
    {
        #region Class Variables
        private static readonly log4net.ILog m_log =
         log4net.LogManager.GetLogger(typeof(EmailModifier));
        private String m_strModifierName;
        /// <summary>
        /// Keyed by OrderNumber, so it holds at most one rule per number. A Dictionary does not
        /// sort its keys, so the apply methods visit rules in its enumeration order, not in numeric
        /// order.
        /// </summary>
        private Dictionary<int, EmailModifierItem> m_objModifierItems;
        #endregion //Class Variables

        #region Constructor
        public EmailModifier()
        {
            m_objModifierItems = new Dictionary<int, EmailModifierItem>();
        }
        #endregion //Constructor

        #region Methods
        /// <summary>
        /// These key names must match the ones read back in the serialization constructor, or
        /// stored objects can no longer be read.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_strModifierName", this.m_strModifierName);
            info.AddValue("m_objModifierItems", this.m_objModifierItems);
        }

        public EmailModifier(SerializationInfo info, StreamingContext ctxt)
        {
            this.m_strModifierName = (String)info.GetValue("m_strModifierName", typeof(String));
            this.m_objModifierItems = (Dictionary<int, EmailModifierItem>)info.GetValue("m_objModifierItems", typeof(Dictionary<int, EmailModifierItem>));
        }
        public void AddItem(EmailModifierItem objItem)
        {
            // A duplicate OrderNumber is logged and the new item is dropped, so the first item
            // added for a number wins. Dictionary.Add would throw without this check.
            if (m_objModifierItems.ContainsKey(objItem.OrderNumber))
            {
                m_log.Error("EmailModifier:Add Item: Item alread exists:" + m_strModifierName + ":" + objItem.OrderNumber);
                return;
            }
            m_objModifierItems.Add(objItem.OrderNumber, objItem);
            return;
        }
        public void ApplyHeaderModifiers(ref SELSARIO.MailSignatureEmailHeaders.EmailHeaders pEmailHeaders)
        {
            String strOutput;
            String strRegExPattern;
            String strRegExReplace = "$_";
            String strOtherField;
            Dictionary<string, List<String>> outputEmailHeaders = pEmailHeaders.RawHeaders;
            try
            {
                foreach (KeyValuePair<int, EmailModifierItem> pair in m_objModifierItems)
                {
                    // The string comparison is case-sensitive, so a lowercase o is ignored.
                    if (pair.Value.ModifierType == "O")
                    {
                        strRegExPattern = pair.Value.ModifierRegex;
                        strRegExReplace = pair.Value.ReplaceText;
                        strOtherField = pair.Value.OtherField;
                        try
                        {
                            // A rule that names an absent header does nothing. Each value under
                            // the header is rewritten in place at its index; for example, pattern
                            // x+ with replacement y turns axxb into ayb.
                            if (outputEmailHeaders.ContainsKey(strOtherField))
                            {
                                for (int j = 0; j < outputEmailHeaders[strOtherField].Count; j++)
                                {
                                    strOutput = outputEmailHeaders[strOtherField][j];
                                    strOutput = Regex.Replace(strOutput, strRegExPattern, strRegExReplace);
                                    outputEmailHeaders[strOtherField][j] = strOutput;
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            // A bad pattern or a null field name or replacement ends up here. The
                            // loop then moves to the next rule and keeps the values already
                            // rewritten.
                            m_log.Fatal("ApplyBodyModifiers:Error applying modifier:" + strRegExPattern + ":" + exp.Message);
                        }
                    }
                }
            }
            catch (Exception exp)
            {

                m_log.Fatal("ApplyHeaderModifiers:Error applying modifier2:" + exp.Message);
                m_log.Fatal(exp.StackTrace.ToString());
            }
        }
        /// <summary>
        /// Chains the B rules, feeding each Regex.Replace the output of the previous one. With
        /// rules a→b and then b→c, the input a becomes c; in the reverse order it would become b.
        /// </summary>
        public String ApplyBodyModifiers(String strIn)
        {
            String strTextToApplyModFilterTo;
            String strRegExPattern;
            String strRegExReplace = "$_";
            strTextToApplyModFilterTo = strIn;
            try
            {
                foreach (KeyValuePair<int, EmailModifierItem> pair in m_objModifierItems)
                {
                    if (pair.Value.ModifierType == "B")
                    {
                        strRegExPattern = pair.Value.ModifierRegex;
                        strRegExReplace = pair.Value.ReplaceText;
                        try
                        {
                            strTextToApplyModFilterTo = Regex.Replace(strTextToApplyModFilterTo, strRegExPattern, strRegExReplace);
                        }
                        catch (Exception exp)
                        {
                            // The failing rule is skipped, and the text keeps the changes made so
                            // far.
                            m_log.Fatal("ApplyBodyModifiers:Error applying modifier:" + strRegExPattern + ":" + exp.Message);
                        }
                    }
                }
            }
            catch (Exception exp)
            {

                m_log.Fatal("ApplyBodyModifiers:Error applying modifier2:" + exp.Message);
                m_log.Fatal(exp.StackTrace.ToString());
                // A failure outside a single rule discards every change and returns the input
                // unchanged.
                return strIn;
            }
            return strTextToApplyModFilterTo;
        }
        #endregion // Methods
        #region Properties
        public String ModifierName
        {
            get { return m_strModifierName; }
            set { m_strModifierName = value; }
        }
        #endregion // Properties
    }
}
