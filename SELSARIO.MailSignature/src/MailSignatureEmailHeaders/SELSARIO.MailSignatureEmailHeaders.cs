using System;
using System.Collections;
using System.Collections.Generic;

namespace SELSARIO.MailSignatureEmailHeaders
{
	/// <summary>
	/// Class for reading in the 'Full' email. This _should_ match all the headers from 
	/// the email.  This way we get all the details of the email.
	/// </summary>
	public class EmailHeaders : IEnumerable<KeyValuePair<string, List<string>>>
	{
		/// <summary>
		/// Header names are matched ignoring case, so "Subject" and "SUBJECT" share one list of
		/// values.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SELSARIO.MailSignatureEmailHeaders.EmailHeaders));

		private Dictionary<string, List<string>> m_AllHeaders;
		private Dictionary<string, string> m_dRetProperties;

		// Static processing methods
		/// <summary>
		/// Main routine to load an exchange header into the internal representaiton
		/// </summary>
		public static void AddHeaderToList(ref EmailHeaders pEmailHeaders, string strHeader)
		{
			log.Debug("AddHeaderToList:START");
			// Only the first colon splits name from value, so colons inside the value are kept. A
			// line with no colon is dropped without a log entry.
			int pos = strHeader.IndexOf(":");
			if (pos != -1)
			{
				String strH;
				String strV;
				strH = strHeader.Substring(0, pos);
				// A header ending right after the colon is stored as a single space rather than an
				// empty string.
				if (pos + 1 == strHeader.Length)
				{
					log.Debug("AddHeaderToList:Empty");
					strV = " ";
				}
				else
				{
					// Skips the colon and the space after it, if there is one: "To: a@b" and "To:a@b"
					// both give name "To" and value "a@b".
					int iStart = char.IsWhiteSpace(strHeader[pos + 1]) ? pos + 2 : pos + 1;
					strV = strHeader.Substring(iStart, strHeader.Length - iStart);
				}
				log.Debug("AddHeaderToList:Adding Header:" + strH + ":" + strV);
				pEmailHeaders.Add(strH, strV);
			}
			log.Debug("AddHeaderToList:END");
		}

		// Dictionary methods
		/// <summary>
		/// Constructor
		/// </summary>
		public EmailHeaders()
		{
			// To accumulate the headers 
			m_AllHeaders
				= new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Set from outside this class; it is null until something assigns it.
		/// </summary>
		public Dictionary<string, string> EmailProperties
		{
			get
			{
				return m_dRetProperties;
			}
			set
			{
				m_dRetProperties = value;
			}
		}
		/// <summary>
		/// Clears out the internal store and resets the base varaibles
		/// </summary>
		public void Clear()
		{
			// Replaces the store with a new case-insensitive dictionary, so any RawHeaders
			// reference taken earlier keeps the old contents.
			m_AllHeaders = null;
			m_AllHeaders
				= new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Returs the raw list of all headers
		/// </summary>
		public Dictionary<string, List<string>> RawHeaders
		{
			get
			{
				return m_AllHeaders;
			}
			// A dictionary assigned here replaces the case-insensitive one, and its own comparer
			// then decides how header names match.
			set
			{
				m_AllHeaders = value;
			}
		}
		/// <summary>
		/// Enumerates all the items contained
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		/// <summary>
		/// Enumerates all the items contained
		/// </summary>
		public IEnumerator<KeyValuePair<string, List<string>>> GetEnumerator()
		{
			return m_AllHeaders.GetEnumerator();
		}
		/// <summary>
		/// Accessor to fetch data from the dictionary
		/// </summary>
		public string this[string strKey]
		{
			// Returns only the first value of a repeated header. An unknown name throws
			// KeyNotFoundException.
			get
			{
				return m_AllHeaders[strKey][0];
			}
			// Overwrites the first value of an existing header only. It cannot add a new header,
			// which throws instead.
			set
			{
				m_AllHeaders[strKey][0] = value;
			}
		}
		/// <summary>
		/// Checks if the dictionary contains a specific key
		/// </summary>
		public bool ContainsKey(string strKey)
		{
			if (m_AllHeaders.ContainsKey(strKey))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Add a new header into the dictionary
		/// </summary>
		public void Add(String strHeader, String strValue)
		{
			// A repeated header appends to its list in arrival order instead of replacing the
			// earlier value.
			if (m_AllHeaders.ContainsKey(strHeader))
			{
				// Header exists, so just add the date to the current store
				m_AllHeaders[strHeader].Add(strValue);
			}
			else
			{
				// Header does not exist, create a new store for the new header

				List<string> l = new List<string>();
				l.Add(strValue);
				m_AllHeaders.Add(strHeader, l);
			}
		}
	}
}
