using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.CSharp;
using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// Runs rule and formula text (the body of a C# method returning bool) against a message's
    /// headers. Each distinct formula is compiled once with CodeDOM and the compiled method is kept
    /// for the life of the process, shared by every instance and thread: an in-memory assembly can
    /// not be unloaded, so compiling on every call would grow without end.
    /// </summary>
    public class RuleSelection
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RuleSelection));

        // Keyed by the complete source text; Lazy makes concurrent callers of one text share a
        // single compile. A null value is a formula that failed to compile.
        private static readonly ConcurrentDictionary<string, Lazy<MethodInfo>> s_dCompiled = new ConcurrentDictionary<string, Lazy<MethodInfo>>();

        private string m_strDirectoryName;

        public RuleSelection(string strDirectoryName)
        {
            m_strDirectoryName = strDirectoryName;
        }

        /// <summary>
        /// Replaces the lookup tags in the formula, then runs it as the body of
        /// MailSignatureFormula.BooleanFormula.RunFormula. Returns false when the formula does not
        /// compile or throws.
        /// </summary>
        public bool DoesFormulaEvaluateToTrue(SignatureConfigurationCache objCache, string strFormula, ref EmailHeaders pEmailHeaders)
        {
            log.Debug("DoesFormulaEvaluateToTrue:START:" + m_strDirectoryName);

            LookupParser objLookup = new LookupParser(objCache);
            BinaryData objBinary = new BinaryData();
            Dictionary<string, string> dLookups = new Dictionary<string, string>();

            // Lookup tokens in the formula are replaced before compiling, so the compiled code
            // contains the substituted values.
            objLookup.FindCommand(ref dLookups,
                                 ref pEmailHeaders,
                                 ref strFormula, PARSE_FORMAT.FORMAT_NONE,
                                 ref objBinary);

            object objResult = RunFormula("bool", "BooleanFormula", strFormula, ref pEmailHeaders);
            bool bSuccess = objResult is bool && (bool)objResult;
            log.Debug("DoesFormulaEvaluateToTrue:End:" + bSuccess);
            return bSuccess;
        }

        /// <summary>
        /// Wraps strFormula as the body of MailSignatureFormula.&lt;strClassName&gt;.RunFormula
        /// returning strReturnType, compiles it (once per text) and runs it with the raw headers and
        /// email properties. Returns null when it does not compile or throws.
        /// </summary>
        internal static object RunFormula(string strReturnType, string strClassName, string strFormula, ref EmailHeaders pEmailHeaders)
        {
            string strExecuteBefore = "\r\n\r\nusing System;" +
            "\r\nusing System.Collections;" +
            "\r\nusing System.Collections.Generic;" +
            "\r\nusing System.Text;\r\nusing System.Globalization; \r\n" +
            "\r\nnamespace MailSignatureFormula" +
            "\r\n{" +
            "\r\n    public class " + strClassName +
            "\r\n    {" +
            "\r\n        public " + strReturnType + " RunFormula(ref   Dictionary<string, List<string>> pEmailHeaders,ref Dictionary<string, string> EmailProperties)" +
            "\r\n        {" +
            "\r\n            Dictionary<string, string> EmailProperies;" +
            "\r\n            EmailProperies = EmailProperties;" +
            "\r\n            ";

            string strExecuteAfter = "\r\n        }" +
            "\r\n    }" +
            "\r\n}" +
            "\r\n            ";

            string strCode = strExecuteBefore + strFormula + strExecuteAfter;

            MethodInfo mi = s_dCompiled.GetOrAdd(strCode, k => new Lazy<MethodInfo>(() => Compile(k, "MailSignatureFormula." + strClassName))).Value;
            if (mi == null)
            {
                return null;
            }

            // The arguments must match the RunFormula signature above: raw headers first, then
            // email properties.
            object[] parameters = { pEmailHeaders.RawHeaders, pEmailHeaders.EmailProperties };
            try
            {
                object instance = Activator.CreateInstance(mi.DeclaringType);
                return mi.Invoke(instance, parameters);
            }
            catch (Exception ex)
            {
                Exception exInner = ex.InnerException ?? ex;
                log.Fatal("RunFormula:Exception while running formula:" + exInner.Message);
                log.Fatal(exInner.StackTrace);
                return null;
            }
        }

        private static MethodInfo Compile(string strCode, string strTypeName)
        {
            log.Debug("Compile:Compiling formula");
            log.Debug("-----");
            log.Debug(strCode);
            log.Debug("-----");

            // For example, Environment.Version 4.0.30319.42000 gives "v4.0", which the CodeDOM
            // provider accepts as CompilerVersion.
            string strCompilerVersion = Environment.Version.ToString();
            strCompilerVersion = "v" + strCompilerVersion.Substring(0, 3);

            Dictionary<string, string> pars = new Dictionary<string, string>();
            pars.Add("CompilerVersion", strCompilerVersion);

            try
            {
                using (CSharpCodeProvider provider = new CSharpCodeProvider(pars))
                {
                    CompilerParameters cp = new CompilerParameters
                    {
                        GenerateInMemory = true,
                        GenerateExecutable = false
                    };
                    cp.ReferencedAssemblies.Add("System.dll");
                    cp.ReferencedAssemblies.Add("System.Data.dll");
                    cp.ReferencedAssemblies.Add("System.Xml.dll");
                    CompilerResults cr = provider.CompileAssemblyFromSource(cp, strCode);

                    if (cr.Errors.HasErrors)
                    {
                        log.Fatal("Compile:Failed to compile the following formula:Error count=" + cr.Errors.Count);
                        log.Fatal("-----");
                        log.Fatal(strCode);
                        log.Fatal("-----");
                        foreach (CompilerError err in cr.Errors)
                        {
                            log.Fatal("Line:" + err.Line + ":" + err.ErrorText + ":" + err.ErrorNumber);
                        }
                        return null;
                    }
                    return cr.CompiledAssembly.GetType(strTypeName).GetMethod("RunFormula");
                }
            }
            catch (Exception ex)
            {
                log.Fatal("Compile:Exception while compiling formula:" + ex.Message);
                return null;
            }
        }
    }
}
