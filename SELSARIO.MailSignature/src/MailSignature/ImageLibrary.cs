/*
 * Holds a named, numbered set of signature images keyed by image name. It serializes itself
 * through ISerializable, so the dictionary, the library name and the ID all survive a round trip.
 * Each image is added once under its name and later looked up by that name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace SELSARIO.MailSignature
{
  //
  // Object containing imageLibrary
  // 07/05/2014
  [Serializable]
  public class ImageLibrary : ISerializable
  {
    static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ImageLibrary));
    private int m_iID;
    private Dictionary<string, SignatureImage> m_dImageData = new Dictionary<string, SignatureImage>();
    private string m_strLibraryName = "";

    public ImageLibrary()
    {
    }

    /// <summary>
    /// Reads back the same three keys that GetObjectData writes, so a key renamed in only one of
    /// the two places makes GetValue throw.
    /// </summary>
    public ImageLibrary(SerializationInfo info, StreamingContext ctxt)
    {
      this.m_dImageData = (Dictionary<string, SignatureImage>)info.GetValue("m_dImageData", typeof(Dictionary<string, SignatureImage>));
      this.m_strLibraryName = (string)info.GetValue("m_strLibraryName", typeof(string));
      this.m_iID = (int)info.GetValue("m_iID", typeof(int));
    }
    public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
    {
      info.AddValue("m_dImageData", this.m_dImageData);
      info.AddValue("m_strLibraryName", this.m_strLibraryName);
      info.AddValue("m_iID", this.m_iID);
    }

    public string LibraryName
    {
      get
      {
        return m_strLibraryName;
      }
      set
      {
        m_strLibraryName = value;
      }
    }

    public int ID
    {
      get
      {
        return m_iID;
      }
      set
      {
        this.m_iID = value;
      }
    }

    public void AddImage(string strImageType, string strImageName, string strContentID, string strImageData, byte[] bRawData)
    {
      SignatureImage si = new SignatureImage();
      si.ImageData = strImageData;
      si.ImageName = strImageName;
      si.ImageType = strImageType;
      si.ContentID = strContentID;
      si.RawData = bRawData;
      // Dictionary.Add throws on a duplicate or null image name, so each name can be added only
      // once.
      m_dImageData.Add(strImageName, si);
    }

    /// <summary>
    /// A missing name returns null after a Fatal log entry, so callers must check the result.
    /// </summary>
    public SignatureImage GetImage(string strName)
    {
      SignatureImage si = null;

      if (m_dImageData.ContainsKey(strName))
      {
        log.Debug("GetImage:Found:" + strName);
        si = m_dImageData[strName];
      }
      else
      {
        log.Fatal("GetImage:Attemnpt to get invalid image. Library=" + m_strLibraryName + ": Image=" + strName);
      }
      return si;

    }

  }
  // 07/05/2014
}
