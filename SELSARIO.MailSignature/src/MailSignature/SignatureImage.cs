/*
 * Holds one signature image: its content ID, name and type, and the image as an encoded string and
 * as raw bytes. Setting ContentID turns spaces, dots and percent signs into underscores. When
 * RuntimeSettings.RandomImageNames is on, it also adds a random prefix, so the same image loaded
 * twice gets distinct IDs; ContentRAW stores an ID unchanged. The read-only properties derive the
 * MIME type, the extension and a file name from the stored name and type, and custom serialization
 * writes and reads all five fields.
 */
using System;
using System.Security.Cryptography;
using log4net;
using SELSARIO.MailSignatureConfig;
using System.Runtime.Serialization;

namespace SELSARIO.MailSignature
{
    [Serializable()]

    public class SignatureImage : ISerializable
    {
        private string m_strContentID;
        private string m_strImageName;
        private string m_strImageType;
        private string m_strEncodedData;
        private byte[] m_bRawData;


        public SignatureImage()
        {
           
        }

        public SignatureImage(SerializationInfo info, StreamingContext ctxt)
        {
            m_strContentID = (String)info.GetValue("m_strContentID", typeof(string));
            m_strImageName = (String)info.GetValue("m_strImageName", typeof(string));
            m_strImageType = (String)info.GetValue("m_strImageType", typeof(string));
            m_strEncodedData = (String)info.GetValue("m_strEncodedData", typeof(string));
            m_bRawData = (byte[])info.GetValue("m_bRawData", typeof(byte[]));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_strContentID", m_strContentID);
            info.AddValue("m_strImageName", m_strImageName);
            info.AddValue("m_strImageType", m_strImageType);
            info.AddValue("m_strEncodedData", m_strEncodedData);
            info.AddValue("m_bRawData", m_bRawData);
        }
        

        public byte[] RawData
        {
            get
            {
                return m_bRawData;
            }
            set
            {
                m_bRawData = value;
            }
        }

        /// <summary>
        /// Sets the content ID as given, with no character replacement and no random prefix. It has
        /// no getter; ContentID reads the value back.
        /// </summary>
        public string ContentRAW
        {
            set
            {
                m_strContentID = value;
            }
        }

        public string ContentID
        {
            get
            {
                return m_strContentID;
            }
            set
            {
                m_strContentID = value;
                // Example: "my logo.png" becomes "my_logo_png". A null value throws
                // NullReferenceException here.
                m_strContentID = m_strContentID.Replace(" ", "_");
                m_strContentID = m_strContentID.Replace(".", "_");
                m_strContentID = m_strContentID.Replace("%", "_");  // new tenant login

                if (RuntimeSettings.RandomImageNames == true)
                {
                    // make sure we do not duplicate cached content id names that can mess up the mime sending
                    Guid objGuid = Guid.NewGuid();
                    // A Guid is 16 bytes, which Base64 encodes as 22 characters plus "==" padding.
                    // The replacements below drop the padding and any + or /, leaving at most 22
                    // letters and digits.
                    String UniqueID = Convert.ToBase64String(objGuid.ToByteArray());
                    UniqueID = UniqueID.Replace("=", "");
                    UniqueID = UniqueID.Replace("+", "");
                    UniqueID = UniqueID.Replace("/", "");
                    UniqueID = UniqueID.Replace("\\", "");
                    // The token goes in front of the name, so the cleaned-up name stays as the
                    // tail of the ID.
                    m_strContentID = UniqueID + m_strContentID;
                }
            }
        }

        public string TNEFFullImageName
        {
            get
            {
                // Dots in the name become underscores, so only the extension dot remains: name
                // "logo.v2" with type "png" gives "logo_v2.png".
                return m_strImageName.Replace(".", "_") + "." + m_strImageType;
            }

        }

        public string MimeTag
        {
            get
            {
                // Built from the stored type as it is, so type "png" gives "image/png"; no case or
                // alias mapping is applied.
                return "image/" + m_strImageType;
            }
        }

        public string Extention
        {
            get
            {
                return "." + m_strImageType;
            }
        }

        public string ImageName
        {
            get
            {
                return m_strImageName;
            }
            set
            {
                m_strImageName = value;
                // Only spaces are replaced here; dots and percent signs stay. A null value throws.
                m_strImageName = m_strImageName.Replace(" ", "_");
            }
        }

        public string ImageType
        {
            get
            {
                return m_strImageType;
            }
            set
            {
                m_strImageType = value;
            }
        }

        public string ImageData
        {
            get
            {
                return m_strEncodedData;
            }
            set
            {
                m_strEncodedData = value;
            }
        }

    }


}
