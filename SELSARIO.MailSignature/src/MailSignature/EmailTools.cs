/*
 * Static helpers that pull recipient and sender addresses out of a parsed header collection and
 * copy streams into byte arrays or into other streams. GetRecipientsFromHeaders gathers the TO, CC
 * and BCC headers through AddHeadersToList. IsAnyRecipientInternalExternal then sorts that list by
 * domain. AddHeadersToListOld splits a header by hand instead of through the framework. The stream
 * helpers share no state, and two of them rewind a seekable input before reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Mail;
using SELSARIO.MailSignatureEmailHeaders;
namespace SELSARIO.MailSignature
{
  //
  // Email utilities for MailSignature
  // 12/08/2014
  //

  public static class EmailTools
  {
    static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(EmailTools));

    /// <summary>
    /// Appends each address in header strHeader to dList without clearing the list or removing
    /// duplicates, and a missing header adds nothing. Parsing is left to MailMessage: the header
    /// text becomes its recipient string and the placeholder sender only satisfies the constructor,
    /// so the framework handles quoted display names that hold commas.
    /// </summary>
    public static void AddHeadersToList(ref EmailHeaders pEmailHeaders, ref List<string> dList, string strHeader)
    {
      string h;
      string eachItem;
      log.Debug("AddHeadersToList-Start");
      if (pEmailHeaders.ContainsKey(strHeader))
      {
        h = pEmailHeaders[strHeader];
        MailMessage a;
        try
        {
          // Any parse failure discards the whole header, including any valid addresses in it.
          a = new MailMessage("test@test.com", h);
        }
        catch (Exception ex)
        {
          // An empty header, a group such as "undisclosed-recipients:;" or an unparsable one
          // names no recipient.
          log.Warn("AddHeadersToList-No recipients in " + strHeader + ":" + ex.Message);
          return;
        }
        // Only the bare address of each entry is kept, and display names are dropped.
        foreach (MailAddress ma in a.To)
        {
          eachItem = ma.Address;
          dList.Add(eachItem);
        }
      }
    }

    public static void AddHeadersToListOld(ref EmailHeaders pEmailHeaders, ref List<string> dList, string strHeader)
    {
      string h;
      string eachItem;
      int iOpenAngle = 0;
      int iCloseAngle = 0;
      int iQuoteStart = 0;
      int iQuoteEnd = 0;
      int iAngleAfterQuote = 0;
      int iLoopCount = 0;

      string trim;
      bool bFinished = false;
      log.Debug("AddHeadersToList-Start");
      if (pEmailHeaders.ContainsKey(strHeader))
      {
        log.Debug("AddHeadersToList-Found Header:" + strHeader);
        h = pEmailHeaders[strHeader];

        // 07/05/2015 handle colons in display names
        while (!bFinished)
        {
          iQuoteStart = h.IndexOf("\"");
          if (iQuoteStart != -1)
          {
            iQuoteEnd = h.IndexOf("\"", iQuoteStart + 1);
            iAngleAfterQuote = h.IndexOf("<", iQuoteStart + 1);
            // With no closing quote and no "<", the rest of the header is the display name.
            if (iQuoteEnd == -1) { iQuoteEnd = (iAngleAfterQuote == -1) ? h.Length - 1 : iAngleAfterQuote; } else { if (iAngleAfterQuote != -1 && iAngleAfterQuote < iQuoteEnd) { iQuoteEnd = iAngleAfterQuote; } }
            trim = h.Substring(iQuoteStart, iQuoteEnd - iQuoteStart + 1);
            // Replace removes every copy of the cut text, and the cut always starts with a quote,
            // so each pass shortens h and the loop ends once no quote is left.
            h = h.Replace(trim, "");
          }
          else
          {
            bFinished = true;
          }
          iLoopCount++;
          // Caps the loop at 10000 passes and logs what remains of h.
          if (iLoopCount > 10000)
          {
            bFinished = true;
            log.Warn("AddHeadersToList-10000 interaction possible loop:" + h);
          }
        }
        // end 07/05/2015 handle colons in display names
        foreach (string myString in h.Split(','))
        {
          log.Debug("AddHeadersToList-Adding Item:" + myString);
          iOpenAngle = myString.IndexOf("<");
          iCloseAngle = myString.IndexOf(">");
          // A piece with no '<', or with its '>' missing or placed before the '<', is added as it
          // stands.
          if (iOpenAngle >= 0 & iCloseAngle > iOpenAngle)
          {
            eachItem = myString.Substring(iOpenAngle + 1, iCloseAngle - iOpenAngle - 1);
          }
          else
          {
            eachItem = myString;
          }
          log.Debug("AddHeadersToList-Added Item:" + eachItem);
          dList.Add(eachItem);
        }
      }
      else
      {
        log.Debug("AddHeadersToList-Missing Header:" + strHeader);
      }
      log.Debug("AddHeadersToList-End");
    }

    public static bool IsAnyRecipientInternalExternal(ref EmailHeaders pEmailHeaders, bool bInternal, List<string> lstAcceptedDomains, List<string> lstOtherDomains)
    {
      log.Debug("IsAnyRecipientInternalExternal-Start");
      int i = 0;
      string strDomain = "";

      List<string> dList;

      bool bInDomain = false;
      int iInternalCounter = 0;
      int iExternalCounter = 0;

      dList = GetRecipientsFromHeaders(ref pEmailHeaders);

      log.Debug("IsAnyRecipientInternalExternal-Got recipients:" + dList.Count.ToString());
      foreach (string s in dList)
      {
        bInDomain = false;
        i = s.IndexOf('@');
        if (i > 0)
        {
          strDomain = s.Substring(i + 1);
        }
        foreach (string str in lstAcceptedDomains)
        {
          if (String.Compare(strDomain, str, true) == 0)
          {
            log.Debug("IsAnyRecipientInternalExternal-Found:" + strDomain + ":" + str);
            bInDomain = true;
            break;
          }
        }

        foreach (string str in lstOtherDomains)
        {
          if (String.Compare(strDomain, str, true) == 0)
          {
            bInDomain = true;
            log.Debug("IsAnyRecipientInternalExternal-Found2:" + s + ":" + str);
            break;
          }
        }

        if (bInDomain)
        {
          iInternalCounter += 1;
          log.Debug("IsAnyRecipientInternalExternal-Found-I+");
        }
        else
        {
          iExternalCounter += 1;
          log.Debug("IsAnyRecipientInternalExternal-Found-E+");
        }
      }
      if (bInternal)
      {
        if (iInternalCounter > 0)
        {
          if (iExternalCounter > 0)
          {
            log.Debug("IsAnyRecipientInternalExternal-End-False(1a-Externals present)");
            return false;
          }
          else
          {
            log.Debug("IsAnyRecipientInternalExternal-End-True(1)");
            return true;
          }
        }
        else
        {
          log.Debug("IsAnyRecipientInternalExternal-End-FALSE(2)");
          return false;
        }
      }
      else
      {
        if (iExternalCounter > 0)
        {
          log.Debug("IsAnyRecipientInternalExternal-End-True(3)");
          return true;
        }
        else
        {
          log.Debug("IsAnyRecipientInternalExternal-End-FALSE(4)");

          return false;
        }
      }
    }

    /// <summary>
    /// Builds a new list from TO, CC and BCC in that order, so an address found in two headers
    /// appears twice.
    /// </summary>
    public static List<string> GetRecipientsFromHeaders(ref EmailHeaders pEmailHeaders)
    {
      List<string> dList = new List<string>();
      log.Debug("GetRecipientsFromHeaders-Start");
      AddHeadersToList(ref pEmailHeaders, ref dList, "TO");
      AddHeadersToList(ref pEmailHeaders, ref dList, "CC");
      AddHeadersToList(ref pEmailHeaders, ref dList, "BCC");
      log.Debug("GetRecipientsFromHeaders-End:" + dList.Count.ToString());
      return dList;
    }

    public static string GetNameFromEmail(ref EmailHeaders pEmailHeaders)
    {
      string h;
      string strAddress = "";
      string strHeaderName = "from";
      int iStart;
      int iEnd;
      if (pEmailHeaders.ContainsKey(strHeaderName))
      {
        h = pEmailHeaders[strHeaderName];
        strAddress = h;

        iStart = h.IndexOf("<");
        if (iStart != -1)
        {
          iEnd = h.IndexOf(">", iStart);
          if (iEnd != -1)
          {
            strAddress = h.Substring(iStart + 1, iEnd - iStart - 1);
          }
          else
          {
            log.Warn("GetNameFromEmail:Invalid 'FROM' header in the email!:" + h);
          }
        }
      }
      else
      {
        strAddress = "";
        log.Warn("GetNameFromEmail:There is no 'FROM' header in the email!");
      }
      return strAddress;
    }

    // 12/08/2014
    public static byte[] ByteArrayFromStream(Stream input)
    {
      // Rewinds a seekable stream first, so the position left by an earlier reader does not
      // matter, while a non-seekable stream is read from where it stands.
      byte[] buffer = new byte[16 * 1024];
      if (input.CanSeek)
      {
        input.Seek(0, SeekOrigin.Begin);
      }
      using (MemoryStream ms = new MemoryStream())
      {
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
          ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
      }
    }
    // 12/08/2014

    // 16/08/2014
    public static byte[] ReadFully(Stream stream, int initialLength)
    {
      // If we've been passed an unhelpful initial length, just
      // use 32K.
      if (initialLength < 1)
      {
        initialLength = 32768;
      }


      // Reads from the current position without rewinding, and the buffer doubles whenever it
      // fills. Example: with initialLength 4 and 6 bytes left, the first Read fills 4 and ReadByte
      // finds a fifth. The buffer then grows to 8 with read at 5, the next Read adds 1, Read then
      // returns 0, and 6 bytes are copied out.
      byte[] buffer = new byte[initialLength];
      int read = 0;

      int chunk;
      while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
      {
        read += chunk;

        // If we've reached the end of our buffer, check to see if there's
        // any more information
        if (read == buffer.Length)
        {
          // Probing one byte tells apart a stream that ends exactly at the buffer size, which is
          // returned without a copy, from one that has more data.
          int nextByte = stream.ReadByte();

          // End of stream? If so, we're done
          if (nextByte == -1)
          {
            return buffer;
          }

          // Nope. Resize the buffer, put in the byte we've just
          // read, and continue
          byte[] newBuffer = new byte[buffer.Length * 2];
          Array.Copy(buffer, newBuffer, buffer.Length);
          newBuffer[read] = (byte)nextByte;
          buffer = newBuffer;
          read++;
        }
      }
      // Buffer is now too big. Shrink it.
      byte[] ret = new byte[read];
      Array.Copy(buffer, ret, read);

      return ret;
    }

    // 30/07/2015
    public static void CopyStream(System.IO.Stream input, System.IO.Stream output)
    {
      // Writes to output at its current position, and output is neither flushed nor rewound
      // afterwards.
      if (input.CanSeek)
      {
        input.Seek(0, SeekOrigin.Begin);
      }
      byte[] buffer = new byte[32 * 1024];
      int read;
      while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
      {
        output.Write(buffer, 0, read);
      }
    }
    // 30/07/2015
    // 16/08/2014
  }
}
