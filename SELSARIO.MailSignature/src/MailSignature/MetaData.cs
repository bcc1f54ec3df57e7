/*
 * Stores metadata strings grouped under short type keys, each key holding its values in the order
 * added. Add fills the groups, GetMetaDataStrings reads one group by turning a META_DATA_TYPE into
 * its key through getEnumString, and Count totals the values across all groups. The dictionary is
 * the only state and is saved and restored by name during custom serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SELSARIO.MailSignatureEnumerations;

using Newtonsoft.Json;



//providing custom serialization for this object for sysch with the service bus
//based on information from http://msdn.microsoft.com/en-us/library/ms229752(v=vs.80).aspx
using System.Runtime.Serialization;
using System.Security.Permissions;



namespace SELSARIO.MailSignature
{
    [Serializable]
    public class MetaData : ISerializable
    {
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(MetaData));
        Dictionary<string,List<string>> m_AllMetaDataItems;

        /// <summary>
        /// Deserialization constructor; the name read here must match the name GetObjectData
        /// writes, or the dictionary cannot be restored.
        /// </summary>
        public MetaData(SerializationInfo info, StreamingContext ctxt)
        {
            m_AllMetaDataItems = (Dictionary < string,List<string>>) info.GetValue("m_AllMetaDataItems", typeof(Dictionary<string, List<string>>));
        }
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_AllMetaDataItems", m_AllMetaDataItems);
        }

        public MetaData()
        {
            m_AllMetaDataItems = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// General count as this is a multiple level object
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            // Counts values, not keys: after Add("F","a"), Add("F","b") and Add("O","c") this
            // returns 3, though only two keys exist.
            int iCount = 0;
            foreach (KeyValuePair<string, List<string>> pair in m_AllMetaDataItems)
            {
                foreach (String strValue in pair.Value)
                {
                    iCount++;
                }
            }
            return iCount;
        }

        public void Add(string strType, string strValue)
        {
            // Duplicate values are kept, so a string added twice is stored and counted twice.
            if (m_AllMetaDataItems.ContainsKey(strType))
            {
                m_AllMetaDataItems[strType].Add(strValue);
            }
            else
            {

                List<string> lstValues = new List<string>();
                lstValues.Add(strValue);
                m_AllMetaDataItems.Add(strType, lstValues);
            }
        }

        public List<string> GetMetaDataStrings(META_DATA_TYPE eType)
        {
            string strEnum = getEnumString(eType);
            if (m_AllMetaDataItems.ContainsKey(strEnum))
            {
                // Returns the stored list itself, so a caller's changes to it alter this object; a
                // missing key gives a new empty list, not null.
                return m_AllMetaDataItems[strEnum];
            }
            return new List<string> ();
        }

        private string getEnumString(META_DATA_TYPE eType)
        {
            string strRetString = "";
            // A type with no case here yields an empty key.
            switch (eType)
            {
                case META_DATA_TYPE.META_DATA_FORWARDREPLYSTRINGPLAIN:
                    strRetString = "F";
                    break;
                case META_DATA_TYPE.META_DATA_FORWARDREPLYSTRINGHTML:
                    strRetString = "H";
                    break;
                case META_DATA_TYPE.META_DATA_FORWARDREPLYSTRINGIPHONE:
                    strRetString = "I";
                    break;
                case META_DATA_TYPE.META_DATA_OTHERDOMAINS:
                    strRetString = "O";
                    break;
            }

            return strRetString;
        }
    } //MetaData
}
