/*
 * Validates form or list values against an allow-list pattern and records each rejected key or
 * value in LastError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;

namespace MVCMailSignatureAzure.Classes
{
    public class SimpleXSSChecker
    {


        /// <summary>
        /// Grows across calls and is not cleared by either check, so errors from earlier calls on
        /// the same instance remain.
        /// </summary>
        List<String> m_lstLastError = new List<string>();

        public List<String> LastError
        {
            get { return m_lstLastError; }
        }

        public bool CheckAllFieldsWithExclude(FormCollection form, List<String> lstExclude)
        {
            bool bReturn = true;

            String strPattern = @"^[\w .\[\]{}()_@\/-]+$";

            foreach (var key in form.AllKeys)
            {
                if (lstExclude.Contains(key) == false)
                {
                    if (
                        (form[key].ToString() != "") &&
                            (Regex.IsMatch(form[key].ToString(), strPattern) == false)
                       )
                    {
                        m_lstLastError.Add("Potentially dangerous code detected:" + (key).ToString ());

                        bReturn = false;
                    }
                }
            }

            return bReturn;

        }

		public bool CheckAllFieldsWithExcludeL(List<String> lstValues, List<String> lstExclude)
		{
			bool bReturn = true;

			String strPattern = @"^[\w .\[\]{}()_@\/-]+$";

			foreach (var strValue in lstValues)
			{
				// Exclusion here compares the values themselves, so any value listed in lstExclude
				// is skipped.
				if (lstExclude.Contains(strValue) == false)
				{
					if (
						(strValue != "") &&
							(Regex.IsMatch(strValue, strPattern) == false)
					   )
					{
						m_lstLastError.Add("Potentially dangerous code detected:" + strValue);

						bReturn = false;
					}
				}
			}

			return bReturn;

		}
    }
}
