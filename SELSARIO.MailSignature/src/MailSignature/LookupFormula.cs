using SELSARIO.MailSignatureEmailHeaders;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// Runs the formula of a (!formula ...!) lookup tag: the body of a C# method returning the
    /// string that replaces the tag. Compiled like RuleSelection's formulas, once per text, and
    /// shared with them.
    /// </summary>
    public class LookupFormula
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LookupFormula));

        private string m_strDirectoryName;

        public LookupFormula(string strDirectoryName)
        {
            m_strDirectoryName = strDirectoryName;
        }

        /// <summary>
        /// Returns the formula's result, or "" when it does not compile, throws or returns null.
        /// </summary>
        public string RunFormula(string strFormula, ref EmailHeaders pEmailHeaders)
        {
            log.Debug("RunFormula:START:" + m_strDirectoryName);
            string strResult = RuleSelection.RunFormula("string", "StringFormula", strFormula, ref pEmailHeaders) as string;
            log.Debug("RunFormula:End:" + strResult);
            return strResult ?? "";
        }
    }
}
