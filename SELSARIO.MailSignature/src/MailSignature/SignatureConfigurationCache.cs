/*
 * Holds one snapshot of mail-signature settings read from SQL Server: signatures, sub-signatures
 * and their links, lookups, rules, metadata, image libraries and email modifiers, together with
 * the sender directory and the domain and disabled-user lists. A constructor or InitDirectory must
 * run first, because it creates the directory object and the RuleSelection that the licence check
 * and rule evaluation depend on. LoadConfigurationFromSQLServer checks the licence, loads each
 * table set into locals over one open connection, copies them into the fields and then attaches
 * sub-signatures to their parent signatures by ID. At send time, GetConfigurationDocuments walks
 * the loaded signatures in order and returns the first one whose rule, group, user or OU matches
 * the sender. The snapshot can also be serialized; after deserialization, OnDeserializedMethod
 * rebuilds the rule selector, which is not stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.CodeDom.Compiler;
using System.Reflection;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using Microsoft.Exchange.Data.Transport.Email;
using SELSARIO.MailSignatureStringTools;
using Microsoft.CSharp;
using SELSARIO.MailSignatureEnumerations;
using System.Text.RegularExpressions;
using System.Web;
using SELSARIO.MailSignatureEmailHeaders;
using System.Diagnostics;


namespace SELSARIO.MailSignature
{
    /// <summary>
    /// Custom ISerializable: GetObjectData and the streaming constructor must name the same keys.
    /// The rule selector and the drop-disabled-users flag are not part of the stream.
    /// </summary>
    [Serializable]
    public class SignatureConfigurationCache: ISerializable
    {
        /// <summary>
        /// Stays -1 until GetCacheID reads the current ID from the database. GetCacheID sets it to
        /// 0 when the procedure returns no rows.
        /// </summary>
        long m_iCacheID=-1;
        /// <summary>
        /// Read through IsValid, copied by the copy constructor, and round-tripped by
        /// serialization.
        /// </summary>
        bool m_bCacheValid;
        /// <summary>
        /// Kept in the row order returned by SlcSignaturesTA. GetConfigurationDocuments returns the
        /// first match, so this order decides which signature wins.
        /// </summary>
        List<SignatureConfiguration> m_objConfigurationCache;
        /// <summary>
        /// When filled by LoadLookups, keys are wrapped as "(!name!)" and compared ignoring case.
        /// </summary>
        Dictionary<string, string> m_objLookupCache;
        Licences m_objLicences;
        /// <summary>
        /// Sub-signatures keyed by SubSigID, as read by LoadSubSignatures.
        /// </summary>
        Dictionary<int, MailSignature> m_objSubSignatures;
        /// <summary>
        /// Maps a signature ID to the list of sub-signature IDs linked to it.
        /// LoadConfigurationFromSQLServer uses it to attach sub-signatures.
        /// </summary>
        Dictionary<int, List<int>> m_iSubSigLinks;
        /// <summary>
        /// Rule name to formula text. When filled by LoadRules, names are compared ignoring case.
        /// </summary>
        Dictionary<string, string> m_dRules;
        /// <summary>
        /// Refilled from the directory on every SQL load. It can be empty, which is logged but does
        /// not stop the load.
        /// </summary>
        List<string>    m_strAcceptedDomains;
        /// <summary>
        /// Filled from the directory only when m_bDropDisabledUsers is true. Otherwise it is an
        /// empty list.
        /// </summary>
        List<string>    m_strDisabledUsers;
        MetaData        m_objMetaData;
        /// <summary>
        /// Library name to library. When filled by LoadImageLibrary, names are compared ignoring
        /// case.
        /// </summary>
        Dictionary<string, ImageLibrary> m_dImageLibrary;
        /// <summary>
        /// Recorded by InitDirectory so that deserialization can carry the directory choice.
        /// </summary>
        SOURCE_DIRECTORY        m_eDirectory;
        /// <summary>
        /// Created by InitDirectory through DirectoryHelper. Group matching, user counts, accepted
        /// domains and disabled users all go through it.
        /// </summary>
        DirectoryFunctions      m_objDirectory;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SignatureConfigurationCache));
        /// <summary>
        /// Not serialized. It is rebuilt from the directory name in InitDirectory and in
        /// OnDeserializedMethod.
        /// </summary>
        RuleSelection m_objRuleCache;
        /// <summary>
        /// Modifier name to modifier. The default comparer is used, so names are case-sensitive.
        /// </summary>
        Dictionary<string, EmailModifier> m_dEmailModifier;
        /// <summary>
        /// Not serialized, so a deserialized cache starts with false. It must be set before
        /// LoadConfigurationFromSQLServer to have any effect.
        /// </summary>
        bool m_bDropDisabledUsers;

        /// <summary>
        /// Limits what BinaryFormatter may create while reading image blobs in
        /// LoadImageDataIntoMailSigObject to the three array types listed here.
        /// </summary>
        private sealed class ImageDataBinder : SerializationBinder
        {
            /// <summary>
            /// Type names are matched with an ordinal, case-sensitive comparison against the full
            /// type name. The assembly name is not checked.
            /// </summary>
            static readonly HashSet<string> s_AllowedTypes = new HashSet<string>(StringComparer.Ordinal)
            {
                "System.Byte[]",
                "System.Byte[][]",
                "System.String[]"
            };

            /// <summary>
            /// Returning null from BindToType leaves type resolution to the formatter's default.
            /// Any type name outside the set raises SerializationException, which stops the
            /// deserialize call that is in progress.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName != null && s_AllowedTypes.Contains(typeName))
                {
                    return null;
                }
                throw new SerializationException("Unexpected type in image data:" + typeName);
            }
        }

        /// <summary>
        /// Copies only the valid flag, the accepted-domain list and the cache ID. The domain list
        /// is shared by reference, not cloned. The directory, the rule selector and every other
        /// collection stay null, so this copy cannot select signatures or evaluate rules.
        /// </summary>
        public SignatureConfigurationCache(SignatureConfigurationCache objOrig)
        {
            m_bCacheValid = objOrig.IsValid;
            m_strAcceptedDomains = objOrig.AcceptedDomains;
            m_iCacheID = objOrig.CacheID;
        }

        /// <summary>
        /// Streaming constructor matching GetObjectData. GetValue throws SerializationException
        /// when a named entry is missing, so a stream that lacks any of these keys cannot be read.
        /// </summary>
        public SignatureConfigurationCache(SerializationInfo info, StreamingContext ctxt)
        {
            m_bCacheValid = (bool)info.GetValue("m_bCacheValid", typeof(bool));
            m_objConfigurationCache = (List<SignatureConfiguration>)info.GetValue("m_objConfigurationCache", typeof(List<SignatureConfiguration>));
            m_objLookupCache = (Dictionary<string, string>)info.GetValue("m_objLookupCache", typeof(Dictionary<string, string>));
            m_objLicences = (Licences)info.GetValue("m_objLicences", typeof(Licences));
            m_objSubSignatures = (Dictionary<int, MailSignature>)info.GetValue("m_objSubSignatures", typeof(Dictionary<int, MailSignature>));
            m_iSubSigLinks = (Dictionary<int, List<int>>)info.GetValue("m_iSubSigLinks", typeof(Dictionary<int, List<int>>));
            m_dRules = (Dictionary<string, string>)info.GetValue("m_dRules", typeof(Dictionary<string, string>));
            m_strAcceptedDomains = (List<string>)info.GetValue("m_strAcceptedDomains", typeof(List<string>));
            m_dImageLibrary = (Dictionary<string, ImageLibrary>)info.GetValue("m_dImageLibrary", typeof(Dictionary<string, ImageLibrary>));                
            m_iCacheID = (long)info.GetValue("m_iCacheID", typeof(long));
            m_objMetaData = (MetaData)info.GetValue("m_objMetaData", typeof(MetaData));
            m_eDirectory = (SOURCE_DIRECTORY)info.GetValue("m_eDirectory", typeof(SOURCE_DIRECTORY));
            m_objDirectory = (DirectoryFunctions)info.GetValue("m_objDirectory", typeof(DirectoryFunctions));
            m_dEmailModifier = (Dictionary<string, EmailModifier>)info.GetValue("m_dEmailModifier", typeof(Dictionary<string, EmailModifier>));
            m_strDisabledUsers = (List<string>)info.GetValue("m_strDisabledUsers", typeof(List<string>));
        }

        /// <summary>
        /// Writes every field except m_objRuleCache and m_bDropDisabledUsers. Any key added here
        /// needs a matching GetValue in the streaming constructor.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_bCacheValid", m_bCacheValid);
            info.AddValue("m_objConfigurationCache", m_objConfigurationCache);
            info.AddValue("m_objLookupCache", m_objLookupCache);
            info.AddValue("m_objLicences", m_objLicences);
            info.AddValue("m_objSubSignatures", m_objSubSignatures);
            info.AddValue("m_iSubSigLinks", m_iSubSigLinks);
            info.AddValue("m_dRules", m_dRules);
            info.AddValue("m_strAcceptedDomains", m_strAcceptedDomains);
            info.AddValue("m_dImageLibrary", m_dImageLibrary);            
            info.AddValue("m_iCacheID", m_iCacheID);
            info.AddValue("m_objMetaData", m_objMetaData);
            info.AddValue("m_eDirectory", m_eDirectory);
            info.AddValue("m_objDirectory", m_objDirectory);
            info.AddValue("m_dEmailModifier", m_dEmailModifier);
            info.AddValue("m_strDisabledUsers", m_strDisabledUsers);
        }

        /// <summary>
        /// Runs after the whole object graph is read. It logs the counts of the restored
        /// collections and rebuilds the rule selector, which is not serialized.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            log.Info("SignatureConfigurationCache:Signature Loaded");
            // A null signature list ends the method before the rule selector is created, so
            // m_objRuleCache stays unset for that instance.
            if (m_objConfigurationCache == null)
            {
                log.Warn("SignatureConfigurationCache:Signature Configuration cache is null - invalid cache?");
                return;
            }

            // These counts assume that lookups, rules, metadata and images were all stored
            // whenever the signature list was stored.
            log.Info("SignatureConfigurationCache:Signature loaded into cache:" + m_objConfigurationCache.Count());
            log.Info("SignatureConfigurationCache:Lookups loaded into cache:" + m_objLookupCache.Count());
            log.Info("SignatureConfigurationCache:LoadRules:Rules loaded into cache:" + m_dRules.Count());            
            log.Info("SignatureConfigurationCache:MetaData values loaded into cache:" + m_objMetaData.Count());
            log.Info("SignatureConfigurationCache:LoadImageLibrary:Images loaded into cache:" + m_dImageLibrary.Count());
            // The rule selector depends on the directory name, so it can only be built once
            // m_objDirectory has been restored.
            m_objRuleCache = new RuleSelection(m_objDirectory.DirectoryName());        
        }

        /// <summary>
        /// Single-object setup: it selects the directory implementation, calls InitSingleObject on
        /// it and builds the rule selector from its name. It must run before loading, because the
        /// Licences object and rule evaluation use what it creates.
        /// </summary>
        public void InitDirectory(SOURCE_DIRECTORY eDirectory)
        {
            m_eDirectory = eDirectory;
            m_objDirectory = DirectoryHelper.GetDirectory(eDirectory);
            m_objDirectory.InitSingleObject();
            m_objRuleCache = new RuleSelection(m_objDirectory.DirectoryName());
        }

        /// <summary>
        /// Credentialed setup: the same steps as the single-object overload, except that the
        /// directory is opened with the client type, domain, user, password key and directory-cache
        /// type.
        /// </summary>
        public void InitDirectory(
            SOURCE_DIRECTORY eDirectory,
            string strDomain,
            string strUser,
            string strPasswordKey,
            DIRECTORYCACHE_TYPE tDirectoryCacheType,
            SELSARIO.MailSignatureEnumerations.GRAPH_CLIENTTYPE tClientType
            )
        {
            m_eDirectory = eDirectory;
            m_objDirectory = DirectoryHelper.GetDirectory(eDirectory);
            // The argument order differs from this method's parameter list: the client type comes
            // first.
            m_objDirectory.InitDirectory(tClientType, strDomain, strUser, strPasswordKey, tDirectoryCacheType);
            m_objRuleCache = new RuleSelection(m_objDirectory.DirectoryName());
        }


        /// <summary>
        /// Builds a cache with a directory but no data. The collections stay null until
        /// LoadConfigurationFromSQLServer or the Set methods fill them.
        /// </summary>
        public SignatureConfigurationCache(SOURCE_DIRECTORY eDirectory)
        {
            log.Debug("SignatureConfigurationCache:Start(1)");
            InitDirectory(eDirectory);
            log.Debug("SignatureConfigurationCache:End(1)");
        }

        /// <summary>
        /// Credentialed counterpart of the constructor above. It passes every argument through to
        /// InitDirectory.
        /// </summary>
        public SignatureConfigurationCache(
            SOURCE_DIRECTORY eDirectory,
            string strDomain,
            string strUser,
            string strPasswordKey,
            DIRECTORYCACHE_TYPE tDirectoryCacheType,
            SELSARIO.MailSignatureEnumerations.GRAPH_CLIENTTYPE tClientType)
        {
            log.Debug("SignatureConfigurationCache:Start(2)");
            InitDirectory(eDirectory, strDomain, strUser, strPasswordKey, tDirectoryCacheType, tClientType);
            m_objRuleCache = new RuleSelection(m_objDirectory.DirectoryName());
            log.Debug("SignatureConfigurationCache:End(2)");

        }
        /// <summary>
        /// Delegates directly to the directory object. The cache itself holds no per-user lookup
        /// data.
        /// </summary>
        public Dictionary<string,string> GetUserLookupCache(string strUserName)
        {
            return m_objDirectory.GetUserLookupCache(strUserName);        
        }

        /// <summary>
        /// Exposes the directory object created by InitDirectory. It is null on instances built
        /// with the copy constructor.
        /// </summary>
        public DirectoryFunctions SignatureDirectory
        {
            get
            {
                return m_objDirectory;
            }
        }


   public long CacheID
        {
            get { return m_iCacheID; }
        }

        /// <summary>
        /// Read by LoadConfigurationFromSQLServer to decide whether to query the directory for
        /// disabled users.
        /// </summary>
        public bool DropDisabledUsers
        {
            get { return m_bDropDisabledUsers; }
            set { m_bDropDisabledUsers = value; }
        }

        /// <summary>
        /// Resolves a signature's ModifierName against the loaded modifiers. A null signature or an
        /// empty name returns null silently; an unknown name returns null and logs an error.
        /// </summary>
        public EmailModifier GetModifierFromName(MailSignature objSig)
        {
            string strModifier="";
            if(objSig==null)
            {
                return null;
            }
            strModifier =objSig.ModifierName;
            if (strModifier != "")
            {
                // Requires m_dEmailModifier to be loaded. The lookup is case-sensitive because the
                // dictionary uses the default comparer.
                if (m_dEmailModifier.ContainsKey(strModifier))
                {
                    return m_dEmailModifier[strModifier];
                }
                else
                {
                    log.Error("Modifier not found in cache:" + strModifier);
                }
            }
            return null;
        }

        /// <summary>
        /// Set by LoadConfigurationFromSQLServer to a new Licences built on the current directory
        /// before the licence keys are read.
        /// </summary>
        public Licences SignataureLicences
        {
            get { return m_objLicences; }
            set { m_objLicences= value; }
        }

        public Dictionary<int, MailSignature> SubSignatures
        {
            get { return m_objSubSignatures; }
        }

        public Dictionary<string, string> Rules
        {
            get { return m_dRules; }
        }

        public Dictionary<string, string> AllLookups
        {
            get { return m_objLookupCache; }
        }


        public Dictionary<string, ImageLibrary> ImageLibrary
        {
            get { return m_dImageLibrary; }
        }


        public MetaData AllMetaData

        {
            get { return m_objMetaData; }
        }

        /// <summary>
        /// Raw ID links. The sub-signature objects themselves are already attached to each
        /// SignatureConfiguration during the SQL load.
        /// </summary>
        public Dictionary<int, List<int>> SubSignatureLinks
        {
            get { return m_iSubSigLinks; }
        }

        public List<string> AcceptedDomains
        {
            get { return m_strAcceptedDomains; }
        }

        public List<string> DisabledUsers
        {
            get { return m_strDisabledUsers; }
        }
    

        /// <summary>
        /// Writes a server-status record through Licences on a connection of its own, separate from
        /// any load connection. Failures are logged and swallowed, so callers get no signal that
        /// the update failed.
        /// </summary>
        public void ServerSQLUpdate(SERVER_SQLUPDATE eCommand,string strConnectionString)
        {
            int nCount = 0;
            SqlConnection conn=null;
           
            log.Debug("ServerSQLUpdate:START");

            switch (eCommand)
            {
                case SERVER_SQLUPDATE.LICENCE_COUNTUSERS:
                {
                    // The user count is taken from the directory before the database connection
                    // opens. The other two commands need no preparation here.
                    nCount = SignatureDirectory.CountUsers(this);
                    break;
                }
                case SERVER_SQLUPDATE.SERVER_DOWN:
                {
                    break;
                }
                case SERVER_SQLUPDATE.LICENCE_EXPIRED:
                {
                    break;
                }

            }
            // Commands not handled by the second switch still open and close the connection, but
            // they write nothing.
            conn = new SqlConnection(strConnectionString);
            try
                {
                    log.Debug("ServerSQLUpdate:Opening Connection");
                    conn.Open();
                        switch (eCommand)
                        {
                            case SERVER_SQLUPDATE.LICENCE_EXPIRED:
                            { 
                                m_objLicences.SetExpiredLicence(conn);
                                break;
                            }
                            case SERVER_SQLUPDATE.SERVER_DOWN:
                            { 
                                m_objLicences.SetServerDown(conn);
                                break;
                            }
                            case SERVER_SQLUPDATE.LICENCE_COUNTUSERS:
                            { 
                                m_objLicences.SetUserCount(conn, nCount);
                                break;
                            }

                        }
                    conn.Close();
                    log.Debug("ServerSQLUpdate:Updated");
                }
                catch (Exception e)
                {
                    log.Fatal("ServerSQLUpdate:" + e.Message);
                    log.Fatal(e.StackTrace.ToString());
                    // Closes the connection on the error path as well, so a failed update does not
                    // keep it open.
                    if (conn != null)
                    {
                        conn.Close();
                    }
            }
            log.Debug("ServerSQLUpdate:END-FALSE");
        }

        /// <summary>
        /// Runs the sbove rule and returns a boolean value indicating true or false
        /// </summary>
        /// <param name="strRuleName">Rule to be evaluated</param>
        /// <param name="pEmailHeaders"></param>
        /// <returns></returns>
        public bool DoesRuleEvaluateToTrue(string strRuleName, ref EmailHeaders pEmailHeaders)
        {
            // Unknown rule names evaluate to false with a warning rather than throwing. The name
            // match ignores case when the rules came from LoadRules.
            string strFormula = "";


            log.Debug("DoesRuleEvaluateToTrue:START");

            if (m_dRules.ContainsKey(strRuleName))
            {
                log.Debug("DoesRuleEvaluateToTrue:Found Rule");
                strFormula = m_dRules[strRuleName];
            }
            else
            {
                log.Warn("DoesRuleEvaluateToTrue:Rule Not found:" + strRuleName);
                return false;
            }


            log.Debug("DoesRuleEvaluateToTrue:Running Rule");
            // RuleSelection receives this cache so it can resolve lookups and directory data while
            // evaluating the formula. The headers are passed by ref and may be updated.
            return m_objRuleCache.DoesFormulaEvaluateToTrue(this, strFormula, ref pEmailHeaders);
        }

        /// <summary>
        /// Evaluates a formula given directly, without looking up a rule name. The work is the same
        /// RuleSelection call as DoesRuleEvaluateToTrue.
        /// </summary>
        public bool DoesFormulaEvaluateToTrue(string strFormula, ref EmailHeaders pEmailHeaders)
        {
            return m_objRuleCache.DoesFormulaEvaluateToTrue(this, strFormula, ref pEmailHeaders);        
        }
        /// <summary>
        /// Alternative evaluator that compiles the formula as C#. It first expands lookups in the
        /// formula, then wraps it as the body of BooleanFormula.RunFormula, compiles it in memory
        /// and invokes it through reflection. Each call compiles a new assembly.
        /// </summary>
        public bool DoesFormulaEvaluateToTrueXX(string strFormula, ref EmailHeaders pEmailHeaders)
        {
            bool bSuccess = false;
            // Code placed before the formula. The formula text becomes the whole method body, so
            // it must end in a bool return on every path or compilation fails. The generated
            // method also exposes the properties under the alias EmailProperies.
            string strExecuteBefore = "\r\n\r\nusing System;" +
            "\r\nusing System.Collections;" +
            "\r\nusing System.Collections.Generic;" +
            "\r\nusing System.Text;\r\nusing System.Globalization; \r\n" +
            "\r\nnamespace MailSignatureFormula" +
            "\r\n{" +
            "\r\n    public class BooleanFormula" +
            "\r\n    {" +
            "\r\n        public bool RunFormula(ref   Dictionary<string, List<string>> pEmailHeaders,ref Dictionary<string, string> EmailProperties)" +
            "\r\n        {" +



        "\r\n            Dictionary<string, string> EmailProperies;" +
            "\r\n            EmailProperies = EmailProperties;" +
            "\r\n            ";


            // Closes the method, class and namespace that the prefix opened.
            string strExecuteAfter = "\r\n        }" +
            "\r\n    }" +
            "\r\n}" +
            "\r\n            ";
            log.Debug("DoesFormulaEvaluateToTrue:START");

            LookupParser objLookup = new LookupParser(this);
            BinaryData objBinary = new BinaryData();
            Dictionary<string, string> dLookups = new Dictionary<string, string>();
            
            log.Debug("DoesFormulaEvaluateToTrue:Parsing");   
            
            // FindCommand receives the formula by ref and rewrites it in place, so the expanded
            // text is what gets compiled.
            objLookup.FindCommand(ref dLookups,
                                 ref pEmailHeaders,
                                 ref strFormula, PARSE_FORMAT.FORMAT_NONE,
                                 ref objBinary);

            string strCode = strExecuteBefore +
                               strFormula + strExecuteAfter;

            // Takes the first three characters of the runtime version and adds a "v" prefix. For
            // example, "4.0.30319.42000" becomes "v4.0", which is passed as the CompilerVersion
            // option.
            string strCompilerVersion = Environment.Version.ToString();
            strCompilerVersion = "v" + strCompilerVersion.Substring(0, 3);

            CSharpCodeProvider provider;
            Dictionary<string, string> pars;

            pars = new Dictionary<string, string>();
            pars.Add("CompilerVersion", strCompilerVersion);
            provider = new CSharpCodeProvider(pars);


        // In-memory library output. Only System, System.Data and System.Xml are referenced, so the
        // formula can use types from those assemblies only.
        CompilerParameters cp = new CompilerParameters
                                    {
                                        GenerateInMemory = true,
                                        GenerateExecutable = false
                                    };
                                    cp.ReferencedAssemblies.Add("System.dll");
                                    cp.ReferencedAssemblies.Add("System.Data.dll");
                                    cp.ReferencedAssemblies.Add("System.Xml.dll");
            log.Debug("DoesFormulaEvaluateToTrue:Executing code");
            log.Debug("-----");
            log.Debug(strCode);
            log.Debug("-----");
            // Both the full generated source and any compiler errors are written to the log.
            CompilerResults cr=  provider.CompileAssemblyFromSource(cp, strCode);

            // Any compiler error, however minor, makes the formula evaluate to false instead of
            // throwing.
            if(cr.Errors.Count!=0)
            {
                log.Fatal("DoesFormulaEvaluateToTrue:Failed to execute the following formula:Error count="+cr.Errors.Count);
                log.Fatal("-----");
                log.Fatal(strCode);
                log.Fatal("-----");
            
                log.Fatal("DoesFormulaEvaluateToTrue:Failed to execute the following formula");                
                foreach (CompilerError err in cr.Errors)
                {
                    log.Fatal("Line:" + err.Line + ":" + err.ErrorText + ":" + err.ErrorNumber);                    
                }
                log.Debug("DoesFormulaEvaluateToTrue:Faileed to compile the script:");
                return false;
            }
            
            log.Debug("DoesFormulaEvaluateToTrue:Setting Paramaters");
                  
            // The argument order and types must match the generated RunFormula signature: the raw
            // headers first, then the properties dictionary.
            object[] paramaters = { pEmailHeaders.RawHeaders, pEmailHeaders.EmailProperties};            
            // The type name must equal the namespace and class written in the prefix strings
            // above.
            object instance = cr.CompiledAssembly.CreateInstance("MailSignatureFormula.BooleanFormula");
            
            log.Debug("DoesFormulaEvaluateToTrue:Getting Method");
            MethodInfo mi = instance.GetType().GetMethod("RunFormula");
            log.Debug("DoesFormulaEvaluateToTrue:Invoking!");
            try
            {
                // Exceptions thrown inside the formula surface here wrapped by Invoke and are
                // turned into false after logging.
                bSuccess = (bool)mi.Invoke(instance, paramaters);
            }
            catch (Exception ex)            
            {
                log.Fatal("DoesFormulaEvaluateToTrue:Exception while running Rule:" + ex.Message);
                log.Fatal("DoesFormulaEvaluateToTrue:Exception while running Rule(InnerDetails):" + ex.InnerException.Message);
                log.Fatal(ex.InnerException.StackTrace.ToString());
                bSuccess = false;
            }
            log.Debug("DoesFormulaEvaluateToTrue:End:" + bSuccess);
            return bSuccess;
        }
        

        /// <summary>
        /// Linear scan of the loaded signatures that returns the first one with the given ID, or
        /// null when none matches.
        /// </summary>
        public SignatureConfiguration GetConfigurationDocumentByID(int iID)
        {
            log.Debug("GetConfigurationDocumentsByID:START");
            log.Debug("GetConfigurationDocumentsByID:Looking for ID:" + iID);

            foreach (SignatureConfiguration objPosibility in this.SignataureConfigurationList)
            {
                if (objPosibility.SignatureID == iID)
                {
                    log.Debug("GetConfigurationDocumentsByID:Found  ID:" + iID);
                    return objPosibility;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up a sub-signature by SubSigID. A miss logs a warning and returns null.
        /// </summary>
        public MailSignature GetSubSignatureConfigurationDocumentByID(int iID)
        {
            log.Debug("GetSubSignatureConfigurationDocumentByID:START");
            log.Debug("GetSubSignatureConfigurationDocumentByID:Looking for ID:" + iID);
            if (m_objSubSignatures.ContainsKey(iID))
            {
                log.Debug("GetSubSignatureConfigurationDocumentByID:Found subsignature for ID:" + iID);
                return m_objSubSignatures[iID];
            }
            log.Warn("GetSubSignatureConfigurationDocumentByID:Failed to find subsignature with ID:" + iID);
            return null;
        }


        /// <summary>
        /// Chooses the signature for a sender by checking the loaded configurations in list order
        /// and returning the first match, or null when none applies. Rule entries evaluate their
        /// named rule against the headers. Group entries match in this order: exact group
        /// membership, then the same user, then an OU suffix of the user name.
        /// </summary>
        public SignatureConfiguration GetConfigurationDocuments(string strUser, List<string> lstUserGroups,ref EmailHeaders pEmailHeaders)
        {

            log.Debug("GetConfigurationDocuments:START");

            foreach (SignatureConfiguration objPosibility in this.SignataureConfigurationList)
            {
                log.Debug("GetConfigurationDocuments:Checking:" + objPosibility.ConfigType.ToString());
                // A configuration type other than rule or group matches nothing and the loop moves
                // on.
                switch(objPosibility.ConfigType)
                {
                    case (SIGCONFIG_TYPE.SIGCONFIG_RULE):
                        {
                            log.Debug("GetConfigurationDocuments:Checking Rule:" + objPosibility.RuleName);
                            // A missing rule counts as false, so that configuration is skipped
                            // rather than failing the whole selection.
                            if (DoesRuleEvaluateToTrue(objPosibility.RuleName,ref pEmailHeaders))
                            {
                                log.Debug("GetConfigurationDocuments:Rule evaluated to TRUE:" + objPosibility.RuleName);
                                return objPosibility;
                            }
                            log.Debug("GetConfigurationDocuments:Rule evaluated to FALSE:" + objPosibility.RuleName);
                            break;

                        }
                    case (SIGCONFIG_TYPE.SIGCONFIG_GROUP):
                        {            
                            log.Debug("GetConfigurationDocuments:Checking Group:" + objPosibility.GroupName);
                    
                            // An empty group name would otherwise reach the OU and user checks, so
                            // it is skipped outright.
                            if (objPosibility.GroupName == "")
                            {
                                log.Debug("GetConfigurationDocuments:Empty Group:");
                                continue;
                            }
                            // List.Contains uses the default string comparison here, so group
                            // names must match exactly, including case.
                            if (lstUserGroups.Contains(objPosibility.GroupName))
                            {
                                log.Debug("GetConfigurationDocuments:End-Returned Group:" + objPosibility.GroupName);
                                return objPosibility;
                            }

                            // Treats the group field as a single user; how names are compared is
                            // up to the directory implementation.
                            if (m_objDirectory.IsSameUser(objPosibility.GroupName, strUser))
                            {
                                log.Debug("GetConfigurationDocuments:End-Returned User:" + objPosibility.GroupName);
                                return objPosibility;

                            }
                            // OU match: a group entry such as "ou=Sales,dc=example,dc=com" matches
                            // a user "cn=user1,ou=Sales,dc=example,dc=com", because the user name
                            // ends with it. Both comparisons ignore case.
                            if ((objPosibility.GroupName.StartsWith("ou=", StringComparison.OrdinalIgnoreCase) && (strUser.EndsWith(objPosibility.GroupName, StringComparison.OrdinalIgnoreCase))))
                            {
                                log.Debug("GetConfigurationDocuments:End-Returned Org:" + objPosibility.GroupName);
                                return objPosibility;
                            }
                        
                            break;
                        }
                }
            }
            log.Debug("GetConfigurationDocuments:END-NoConfiguration");
            return null;
        }

        public List<SignatureConfiguration> SignataureConfigurationList
        {
            get { return m_objConfigurationCache; }
        }

        public bool IsValid
        {
            get { return m_bCacheValid;  }
        }

        /// <summary>
        /// Returns an empty string for an unknown lookup. Callers must pass the wrapped "(!name!)"
        /// form that LoadLookups stores.
        /// </summary>
        public string GetLookup(string strLookup)
        {
            log.Debug("GetLookup:START:" + strLookup);

            string strReturn = "";
            if(m_objLookupCache.ContainsKey(strLookup))
            {
                strReturn = m_objLookupCache[strLookup];
            }


            log.Debug("GetLookup:End:" + strReturn);
            return strReturn;        
        }

        /// <summary>
        /// Returns the formula text for a rule, or an empty string when the rule does not exist.
        /// </summary>
        public string GetRuleText(string strRule)
        {
            log.Debug("GetRuleText:START:" + strRule);

            string strReturn = "";
            if(m_dRules.ContainsKey(strRule))
            {
                strReturn= m_dRules[strRule];
            }
           
            log.Debug("GetRuleText:End:"+strReturn);
            return strReturn;        
        }








        /// <summary>
        /// Reads every lookup through the SlcLookupsTA procedure and wraps each name as "(!name!)".
        /// For example, a lookup named Phone is stored under "(!Phone!)".
        /// </summary>
        Dictionary<string, string> LoadLookups(SqlConnection conn)
        { 
            string strLookupName="";
            string strLookupCommand="";
            SqlDataAdapter objAdaptor;
            DataTable objTable;
            Dictionary<string, string> dLookups = null;

            log.Debug("LoadLookups:START");

	        objAdaptor = new SqlDataAdapter();
	        // Keys ignore case, so two lookups whose names differ only in case make Add throw
	        // ArgumentException, which aborts the whole load.
	        dLookups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        	
	        objAdaptor.SelectCommand = new SqlCommand("SlcLookupsTA", conn);
	        objAdaptor.SelectCommand.CommandType = CommandType.StoredProcedure;
	        objTable = new DataTable();
	        objAdaptor.Fill(objTable);
        	
		        foreach (DataRow row in objTable.Rows)
		        { strLookupName = row["lookupname"].ToString();
			        strLookupCommand = row["lookupcommand"].ToString();
			        log.Debug("LoadLookups:Added:" + "(!" + strLookupName + "!)");
			        dLookups.Add("(!" + strLookupName + "!)", strLookupCommand);
                    
			}
        log.Info("LoadLookups:Lookups loaded into cache:" + dLookups.Count);
        log.Debug("LoadLookups:End");

            return dLookups;
            
        }

        /// <summary>
        /// Fills one modifier with its items, read in descending OrderNumber. Items are added in
        /// that order, so the highest order number is added first.
        /// </summary>
        void LoadModifierItems(SqlConnection conn,ref EmailModifier objTempModifier)
        {
            string strModifierName;
            string strOrderNumber;
            string strModifierType;
            string strOtherField;
            string strModifierRegex;
            string strReplaceText;
            SqlDataAdapter objAdaptor;
            DataTable objTable;
            EmailModifierItem  objItem;


            log.Debug("LoadModifierItems:START");

	        objAdaptor = new SqlDataAdapter();
            string strSQl = "select ModifierName,OrderNumber,ModifierType,OtherField,ModifierRegex,ReplaceText from EmailModifierItem " + "where ModifierName = @ModifierName " + "order by OrderNumber desc";
	        objAdaptor.SelectCommand = new SqlCommand(strSQl, conn);
	        // A null modifier name is sent as DBNull. In SQL, comparing with NULL using "="
	        // matches no rows, so no items are added.
	        objAdaptor.SelectCommand.Parameters.AddWithValue("@ModifierName", (object)objTempModifier.ModifierName ?? DBNull.Value);
	        objTable = new DataTable();
	        objAdaptor.Fill(objTable);

            foreach (DataRow row in objTable.Rows)
            {
                strModifierName = row["ModifierName"].ToString();
                strOrderNumber = row["OrderNumber"].ToString();
                strModifierType = row["ModifierType"].ToString();
                strOtherField = row["OtherField"].ToString();
                strModifierRegex = row["ModifierRegex"].ToString();
                strReplaceText = row["ReplaceText"].ToString();
                objItem = new EmailModifierItem();
                // Int32.Parse throws on an empty or non-numeric OrderNumber, for example when the
                // column is NULL.
                objItem.OrderNumber = Int32.Parse(strOrderNumber);
                objItem.ModifierType = strModifierType;
                objItem.OtherField = strOtherField;
                objItem.ModifierRegex = strModifierRegex;
                objItem.ReplaceText = strReplaceText;
                objTempModifier.AddItem(objItem);               
			    log.Debug("LoadModifierItems:Added:" + strModifierName);
            }                    
            log.Debug("LoadModifierItems:End");
        }

        /// <summary>
        /// Loads every image of one library by its ID, converts each to base64 and adds it to the
        /// library under a generated ID.
        /// </summary>
        void LoadImageItems(SqlConnection conn,ref ImageLibrary objTempLibrary)
        {            
            string strImageName;

            SqlDataAdapter objAdaptor;
            string strImageData;
            byte[] arrayImage;
            string strImageID;
            string strExtension;
            DataTable objTable;

            log.Debug("LoadImageItems:START");

            objAdaptor = new SqlDataAdapter();
        	
	        objAdaptor.SelectCommand = new SqlCommand("select ImageName, ImageData from ImageLibraryItem where LibraryID = @LibraryID", conn);
	        objAdaptor.SelectCommand.Parameters.AddWithValue("@LibraryID", objTempLibrary.ID);
	        objTable = new DataTable();
	        objAdaptor.Fill(objTable);
        	
		        foreach (DataRow row in objTable.Rows)
		        {             
                    strImageName = row["ImageName"].ToString();                    
                     // The generated ID is the current millisecond (0 to 999) followed by
                     // "_CWImage" and the image name. At 123 ms, the image "logo.png" becomes
                     // "123_CWImagelogo.png". Two loads of the same image can therefore produce
                     // different IDs.
                     strImageID = DateTime.Now.Millisecond.ToString() + "_CWImage" + strImageName;
                     // The cast requires ImageData to be a varbinary value. A NULL column would be
                     // DBNull and the cast would throw.
                     arrayImage = (byte[])row["ImageData"];
                     // InsertLineBreaks wraps the base64 text every 76 characters. The line-broken
                     // string is also what the extension is detected from.
                     strImageData = Convert.ToBase64String(arrayImage, Base64FormattingOptions.InsertLineBreaks);

                    strExtension = StringTools.GetImageExtention(strImageData);
                    objTempLibrary.AddImage(strExtension, strImageName, strImageID, strImageData, arrayImage);
                    log.Debug("LoadImageItems:Added:" + strImageName);
			    }
        	
        log.Debug("LoadImageItems:End");
        }

       /// <summary>
       /// Returns false when the table is missing; a failed query is logged and thrown on, so a
       /// database error does not pass for an older schema.
       /// </summary>
       bool DoesTableExists(SqlConnection conn, string strTable)
        {
            // Expects ExecuteScalar to return an int, which the CASE expression yields as 1 or 0.
            bool bExists= false;
            try
            {
                // Matches the name in information_schema.tables only, with no schema qualifier.
                var strSQL = "select case when exists((select * from information_schema.tables where table_name = @TableName)) then 1 else 0 end";

                SqlCommand cmd = new SqlCommand(strSQL, conn);
                cmd.Parameters.AddWithValue("@TableName", (object)strTable ?? DBNull.Value);
                int result = (int) cmd.ExecuteScalar();
                bExists = (result == 1);
            }
            catch(Exception ex)
            {
                log.Fatal("DoesTableExists:" + ex.Message);
                log.Fatal(ex.StackTrace.ToString());
                throw;
            }
            return bExists;
        }

        /// <summary>
        /// Reads every modifier name from EmailModifier, loads its items and returns them keyed by
        /// name. It runs only after LoadEmailModifiers has confirmed that the table exists.
        /// </summary>
        Dictionary<string, EmailModifier> LoadEmailModifiers2(SqlConnection conn)
        {
            Dictionary<string, EmailModifier> dModifiers = null;

            log.Debug("LoadImageLibrary:START");

            dModifiers = new Dictionary<string, EmailModifier>();


            SqlDataAdapter objAdaptor = new SqlDataAdapter();
	        
            objAdaptor.SelectCommand = new SqlCommand("select ModifierName from EmailModifier", conn);
	        DataTable objTable = new DataTable();
            objAdaptor.Fill(objTable);

            string strModifierName;
            EmailModifier objTempModifier;

            foreach (DataRow row in objTable.Rows) 
	        { strModifierName = row["ModifierName"].ToString(); 
		        objTempModifier = new EmailModifier();
		        objTempModifier.ModifierName = strModifierName;
                // Items are loaded before the duplicate check, so a duplicate name still queries
                // its items, which are then dropped.
                LoadModifierItems(conn,ref objTempModifier);
		        log.Debug("LoadImageLibrary:Added:" + strModifierName);
                // Keeps the first modifier for a repeated name and logs the others. Names differ
                // here only if the case differs too, because the dictionary is case-sensitive.
                if (dModifiers.ContainsKey(strModifierName))
                {
                    log.Error("LoadEmailModifiers2:Duplicate Modifier Exists:" + strModifierName);
                }
                else
                {
                    dModifiers.Add(strModifierName, objTempModifier);
                    log.Debug("LoadImageLibrary:Added:" + strModifierName);
                }
	        }
	        
	        log.Info("LoadEmailModifiers2:Modifiers loaded into cache:" + dModifiers.Count );
            log.Debug("LoadEmailModifiers2:End");
            return dModifiers;
            
        }
        /// <summary>
        /// Returns an empty dictionary instead of querying when the EmailModifier table is absent,
        /// so a database without modifier tables still loads. A failed existence query throws.
        /// </summary>
        Dictionary<string, EmailModifier> LoadEmailModifiers(SqlConnection conn)
        {
            Dictionary<string, EmailModifier> dModifiers = null;

           if(DoesTableExists(conn, "EmailModifier"))
           {
                dModifiers= LoadEmailModifiers2(conn);
           }
           else
           {
                log.Info("LoadEmailModifiers: Tables do not exist assuming older database");
                dModifiers = new Dictionary<string, EmailModifier>();
           }
            return dModifiers;
        }







        /// <summary>
        /// Loads each image library and its images, keyed by library name. The first of any
        /// duplicate names (compared ignoring case) is kept and the others are logged.
        /// </summary>
        Dictionary<string, ImageLibrary> LoadImageLibrary(SqlConnection conn)
        {

            log.Debug("LoadImageLibrary:START");

            Dictionary<string, ImageLibrary> objLibrary = new Dictionary<string, ImageLibrary>();
        	
            SqlDataAdapter objAdaptor = new SqlDataAdapter();

	        
            objAdaptor.SelectCommand = new SqlCommand("select LibraryID,LibraryName from ImageLibrary", conn);
            // Replaces the dictionary created above with one that ignores case, which is the one
            // actually filled and returned.
            objLibrary = new Dictionary<string, ImageLibrary>(StringComparer.OrdinalIgnoreCase);
	        DataTable objTable = new DataTable();
            objAdaptor.Fill(objTable);

            int iLibraryID;
            string strLibraryName;
            ImageLibrary objTempLibrary;

            foreach (DataRow row in objTable.Rows) 
	        { 
                // A direct cast, so LibraryID must come back as an int column.
                iLibraryID = (int)row["LibraryID"];
                strLibraryName = row["LibraryName"].ToString(); 
		        objTempLibrary = new ImageLibrary();
		        objTempLibrary.LibraryName = strLibraryName;
		        objTempLibrary.ID = iLibraryID;
                // Issues one more query per library, all on the shared open connection.
                LoadImageItems(conn, ref objTempLibrary);
		        log.Debug("LoadImageLibrary:Added:" + strLibraryName);
                if (objLibrary.ContainsKey(strLibraryName))
                {
                    log.Error("LoadImageLibrary:Duplicate Image Library Exists:" + strLibraryName);
                }
                else
                {
                    objLibrary.Add(strLibraryName, objTempLibrary);
                    log.Debug("LoadImageLibrary:Added:" + strLibraryName);
                }
	        }
        	
	        log.Info("LoadImageLibrary:Images loaded into cache:" + objLibrary.Count);
            log.Debug("LoadImageLibrary:End");
            return objLibrary;
        }



        /// <summary>
        /// Deserializes the image blobs and their name array from two columns of a signature row,
        /// adds each image to the signature, and rewrites matching img src values in strSig to cid:
        /// references. The caller must assign strSig to the signature afterwards, because only the
        /// ref string holds the rewritten HTML.
        /// </summary>
        void LoadImageDataIntoMailSigObject(DataRow row,string strImageName,string strIDName,ref string strSig,ref MailSignature objTempSignature,string strName)
        {
            string strImageData;	        
	        int i,j;
	        int nStart=0;

            log.Debug("LoadImageDataIntoMailSigObject:Start");

            int nImage;
            int nEnd;
            string strImage;
            string strParam;
            string strSrcFile;
            // The binder restricts deserialization to byte arrays and string arrays. Any other
            // type in the blob throws, and the exception reaches the caller's catch.
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            binaryFormatter.Binder = new ImageDataBinder();
	        
		    // A missing image column is treated as no images and leaves strSig unchanged.
		    if (!row.Table.Columns.Contains(strImageName))
		    {
			    log.Fatal("LoadImageDataIntoMailSigObject:Internal Error. Image field does not exist:"+strImageName);
			    return ;
		    }
		    // A missing ID column is only logged here. The later row lookup by that name will then
		    // throw.
		    if (!row.Table.Columns.Contains(strIDName))
		    {
			    log.Fatal("LoadImageDataIntoMailSigObject:Internal Error. ImageID field does not exist:"+strIDName);
		    }
        	
		    // NULL image data means the signature has no embedded images, which is normal.
		    if (row[strImageName] == System.DBNull.Value)
		    {
			    log.Debug("LoadImageDataIntoMailSigObject:Imagedata is null:"+strName);
			    return ;
		    }
        	
		    // Image data without names cannot be matched to tags, so the method stops without
		    // changing strSig.
		    if (row[strIDName] == System.DBNull.Value)
		    {
			    log.Fatal("LoadImageDataIntoMailSigObject:Internal Error. ImageID is null but ImageData is NOT:"+strName);
			    return ;
		    }
        	
	        byte[] bImages = (byte[]) row[strImageName];
	        byte[] bImageNames=(byte[]) row[strIDName];
	       
        	
	        MemoryStream memoryStream = new MemoryStream(bImages);
	         MemoryStream msImageNames  = new MemoryStream(bImageNames);
          
            // The image column holds a serialized byte[][] and the ID column a string[]. Both
            // arrays are expected to be in the same order.
            byte [][] images = (byte[][])binaryFormatter.Deserialize(memoryStream);
            string [] ImageNames = (string[])binaryFormatter.Deserialize(msImageNames);
	        
	        // Images are paired with names by index, so arrays of different lengths are rejected
	        // and strSig is left as it was.
	        if (ImageNames.Length == images.Length)
	        {
		        // One img tag is consumed per name. The outer index only counts tags; the matching
		        // name for each tag is found by the inner search.
		        for (i = 0;i<ImageNames.Length;i++)
		        {
			        log.Debug("LoadImageDataIntoMailSigObject:Adding Image:"+ImageNames[i]);	
                    // Searches from nStart, so each pass moves to the next img tag after the one
                    // just handled.
                    nImage = strSig.IndexOf("<img",nStart, StringComparison.OrdinalIgnoreCase);
			        if(nImage!=-1)
			        {
				        nEnd = strSig.IndexOf(">",nImage, StringComparison.OrdinalIgnoreCase);
				        if (nEnd!=-1)
				        {
					        // The tag text runs from "<img" up to, but not including, the closing
					        // ">".
					        strImage = strSig.Substring(nImage,nEnd-nImage);
					        strParam=StringTools.GetNamedParam("src=",strImage);
					        // Decodes "%20" back to spaces, so a src of "my%20logo.png" can match
					        // the stored name "my logo.png". No other escapes are decoded.
					        strSrcFile=strParam.Replace("%20"," ");
					        for (j=0;j<ImageNames.Length;j++)
					        {
						        // Substring match: a src such as "images/logo.png" matches the
						        // name "logo.png". The first name found in the list wins.
						        if (strSrcFile.Contains(ImageNames[j]))
						        {									
							        strImageData = Convert.ToBase64String(images[j], Base64FormattingOptions.InsertLineBreaks);

							        SignatureImage obj=objTempSignature.AddImage(StringTools.GetImageExtention(strImageData),
								        ImageNames[j],
								        ImageNames[j],
								        strImageData,
								        images[j]);
							        log.Debug("LoadImageDataIntoMailSigObject:Adding Image-OK:"+ImageNames[j]);
							        // Replaces every occurrence of the original src value across
							        // the whole signature, not only in this tag, so repeated uses
							        // of one image all point to the same content ID.
							        strSig = strSig.Replace(strParam,"cid:" + obj.ContentID );
							        // The replacement changes the string length, so the tag end is
							        // searched again before the next start position is computed.
							        nEnd= strSig.IndexOf(">",nImage, StringComparison.OrdinalIgnoreCase);
							        break;
						        }
					        }
				        }
				        // The next search starts just past this tag, whether or not a matching
				        // image name was found in it.
				        nStart=nEnd+1;
			        }
			        else
			        {
				        // Fewer img tags than images ends the scan early. Any remaining images are
				        // not added.
				        log.Warn("LoadImageDataIntoMailSigObject:Adding Image-cannot find IMG tag:"+ImageNames[i]);
				        break;
			        }
		        }
	        }
	        else
	        {
		        log.Warn("LoadImageDataIntoMailSigObject:Adding:"+strName+"Image data and IDs do not match");
	        }

	        log.Debug("LoadImageDataIntoMailSigObject:End");
        }

        /// <summary>
        /// Reads the current cache ID from the GetCurrentCacheID procedure into m_iCacheID. It uses
        /// the first column of the first row, which must be a bigint because of the Int64 cast.
        /// </summary>
        void GetCacheID(SqlConnection conn)
        {
            DataTable computersTable = new DataTable();
            SqlDataAdapter findComputer = new SqlDataAdapter(

                new SqlCommand()
                {
                    Connection = conn,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "GetCurrentCacheID"
                }
            );
            findComputer.Fill(computersTable);
            if (computersTable.Rows.Count > 0)
            {
                DataRow computerRow = computersTable.Rows[0];
                m_iCacheID = (Int64)computerRow[0];

            }
            else
            {                
                // An empty result gives 0, which is distinct from the -1 held before any load.
                m_iCacheID=0;
            }
            
        }

        /// <summary>
        /// Reads every metadata row and splits each MetaString on CRLF, adding one value per line
        /// under that key.
        /// </summary>
        private MetaData LoadMetaData(SqlConnection conn)
        {
            string strMetaDataKey = "";
            string strMetaString = "";
            SqlDataAdapter objAdaptor;
            DataTable objTable;
            MetaData objReturnMetaData;

            log.Debug("LoadMetaData:START");

            objAdaptor = new SqlDataAdapter();

            objReturnMetaData = new MetaData();

            try
            {
                objAdaptor.SelectCommand = new SqlCommand("select MetaDataKey, MetaString from MetaData", conn);
                objTable = new DataTable();
                objAdaptor.Fill(objTable);

                foreach (DataRow row in objTable.Rows)
                {
                    strMetaDataKey = row["MetaDataKey"].ToString();
                    strMetaString = row["MetaString"].ToString();

                    log.Debug("LoadMetaData:Added:" + strMetaDataKey + ":" + strMetaString);
						// The split keeps empty entries. "a\r\nb" gives two values, "a\r\n" gives
						// "a" and an empty string, and an empty MetaString adds one empty value.
						foreach (string strTemp in strMetaString.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList())
						{
							objReturnMetaData.Add(strMetaDataKey, strTemp);
						}
				}

                log.Info("LoadMetaData:MetaData values loaded into cache:" + objReturnMetaData.Count());

            }
            catch (Exception e)
            {
                log.Fatal("LoadMetaData:" + e.Message);
                log.Fatal(e.StackTrace.ToString());
                // On error this closes the caller's shared connection and returns null, so the
                // load stops there.
                if (conn != null)
                {
                    conn.Close();
                }
                return null;
            }

            log.Debug("LoadMetaData:End");
            return objReturnMetaData;

        }


        /// <summary>
        /// Reads every rule through the SlcRulesTA procedure into a dictionary whose names ignore
        /// case.
        /// </summary>
        Dictionary<string, string> LoadRules(SqlConnection conn)
        {            
            string strRuleName= "";
            string strRuleFormula = "";
            SqlDataAdapter penRunner;
            DataTable dtbContactTemp;
            Dictionary<string, string> dRules = null;

            log.Debug("LoadRules:START");

	        penRunner = new SqlDataAdapter();
	        dRules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            
            penRunner.SelectCommand = new SqlCommand("SlcRulesTA", conn);
	        penRunner.SelectCommand.CommandType = CommandType.StoredProcedure;
	        dtbContactTemp = new DataTable();
	        penRunner.Fill(dtbContactTemp);
        	
		        foreach (DataRow row in dtbContactTemp.Rows)
		        { strRuleName = row["RuleName"].ToString();
			        strRuleFormula = row["RuleFormula"].ToString();
			        log.Debug("LoadRules:Added:" + strRuleName);
			        // Two rules whose names differ only in case make Add throw, which aborts the
			        // whole configuration load.
			        dRules.Add(strRuleName, strRuleFormula);

		        }

            log.Info("LoadRules:Rules loaded into cache:" + dRules.Count);
            log.Debug("LoadRules:End");

            return dRules;
            
        }




        /// <summary>
        /// Delegates to the loaded MetaData, so the cache must be loaded or deserialized first.
        /// </summary>
        public List<string> GetMetaDataString(META_DATA_TYPE eType)
        {
            log.Debug("GetMetaDataString:START");
            List<string> objReturnArray = m_objMetaData.GetMetaDataStrings(eType);            
            log.Debug("GetMetaDataString:End");

            return objReturnArray;

        }


        /// <summary>
        /// Maps the sigPlacement code: H for header, F for footer, and N or any other value for
        /// reply.
        /// </summary>
        private EMAIL_INSERT_POSITION GetSignaturePlacement(DataRow row)
        {
            string strPos;


            EMAIL_INSERT_POSITION ePos = EMAIL_INSERT_POSITION.INSERT_REPLY;
            strPos = row["sigPlacement"].ToString();
            switch (strPos)
            {
                case "N":
                    {
                        ePos = EMAIL_INSERT_POSITION.INSERT_REPLY;
                        break;
                    }
                case "H":
                    {
                        ePos = EMAIL_INSERT_POSITION.INSERT_HEADER;
                        break;
                    }
                case "F":
                    {
                        ePos = EMAIL_INSERT_POSITION.INSERT_FOOTER;
                        break;
                    }
                default:
                    {
                        ePos = EMAIL_INSERT_POSITION.INSERT_REPLY;
                        break;

                    }
            }
            return ePos;
        }

        /// <summary>
        /// Maps the insertInto code: N for new messages only, R for replies only, and A or any
        /// other value for all messages.
        /// </summary>
        private EMAIL_INSERT_TYPE GetEmailInsertType(DataRow row)
        {
            string strInsertType;
            EMAIL_INSERT_TYPE eInsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_ALL;
            strInsertType = row["insertInto"].ToString();
            switch (strInsertType)
            {
                case "A":
                    {
                        eInsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_ALL;
                        break;
                    }
                case "N":
                    {
                        eInsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_NEWONLY;
                        break;
                    }
                case "R":
                    {
                        eInsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_REPLYONLY;
                        break;
                    }
                default:
                    {
                        eInsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_ALL;
                        break;

                    }
            }
            return eInsertType;
        }


        /// <summary>
        /// Builds one SignatureConfiguration per row of SlcSignaturesTA. Each one holds a main
        /// MailSignature with its images embedded, insert settings, selection type and
        /// configuration type. Sub-signatures are attached later by LoadConfigurationFromSQLServer.
        /// </summary>
        List<SignatureConfiguration> LoadMailSignatures(SqlConnection conn)
        {

            SignatureConfiguration objTempConfiguration;
            MailSignature objSignature;
            List<SignatureConfiguration> objReturnArray = new List<SignatureConfiguration>();

            int iSigID;
            string strName;
            string strType;
            string strRuleName="";
            string strGroup = "";            
            string strMainSig;
            string strPlainSig;
            SqlDataAdapter objAdaptor;
	        DataTable objTable;
            string strModifierName;
            string strHeaderCode;


            log.Debug("LoadMailSignatures:START");


            objAdaptor = new SqlDataAdapter();

	        objAdaptor.SelectCommand = new SqlCommand("SlcSignaturesTA",conn);
	        objAdaptor.SelectCommand.CommandType = CommandType.StoredProcedure;
    
	        objTable = new DataTable();
            log.Debug("LoadMailSignatures:Runnign SQL");
            log.Debug("LoadMailSignatures:Filling Table");
	        objAdaptor.Fill(objTable);
	

	        foreach(DataRow row in objTable.Rows)
	        {
		        // Each configuration receives this cache, so it can use the cache's lookups and
		        // rules later.
		        objTempConfiguration = new SignatureConfiguration(this);
		        objSignature = new MailSignature();
                iSigID = (int)row["sigID"];
                strName = row["sigName"].ToString();
		        objTempConfiguration.SignatureID = iSigID;
		        objTempConfiguration.SignatureName = strName;
		        // Only "R" selects by rule. Any other value, including an empty one, makes the
		        // entry a group entry.
		        if(row["selection"].ToString()=="R")
		        {
			        //rule select
                    strRuleName = row["selectionRule"].ToString();
                    objTempConfiguration.ConfigType = SIGCONFIG_TYPE.SIGCONFIG_RULE;                    
			        objTempConfiguration.RuleName=   strRuleName;
		        }
		        else
		        {
			        // An empty selectionGroup gives a group entry that GetConfigurationDocuments
			        // always skips.
			        strGroup = row["selectionGroup"].ToString();			        
			        objTempConfiguration.ConfigType = SIGCONFIG_TYPE.SIGCONFIG_GROUP;
			        objTempConfiguration.GroupName = strGroup;
			        
		        }
		        		        
		        strMainSig   = row["signature"].ToString();		        
		        strPlainSig = row["plainTextSignature"].ToString();
                
                // Both columns fall back to an empty string through GetColumnDataString. An empty
                // ModifierName makes GetModifierFromName return null.
                strModifierName = StringTools.GetColumnDataString(row, "ModifierName", "");
                strHeaderCode = StringTools.GetColumnDataString(row, "HeaderCode", "");

                log.Debug("LoadMailSignatures:Adding:" + strName);
		        // Must run before HTMLSignature is set, because it rewrites strMainSig so the img
		        // sources point to cid: content IDs.
		        LoadImageDataIntoMailSigObject(row,"image","imgID",ref strMainSig,ref objSignature,strName);

		        objSignature.SignatureName = strName;
		        objSignature.HTMLSignature = strMainSig;
		        objSignature.PlainSignature = strPlainSig;
		        objSignature.InsertType = GetEmailInsertType(row);
		        objSignature.InsertPosition = GetSignaturePlacement(row);
                objSignature.ModifierName = strModifierName;
                objSignature.HeaderCode = strHeaderCode;

                strType = row["configurationType"].ToString();

                // M is main only, B is main and linked, L is linked only. Any other code is
                // treated as main only.
                switch (strType)
                {
                    case "M":
                        {
                            objTempConfiguration.MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINONLY;
                            break;
                        }
                    case "B":
                        {
                            objTempConfiguration.MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINANDLINKED;
                            break;
                        }
                    case "L":
                        {
                            objTempConfiguration.MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_LINKEDONLY;
                            break;
                        }
                    default:
                        {
                            objTempConfiguration.MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINONLY;
                            break;

                        }
                }
                string strTemp = row["ConvertPlainToHTML"].ToString();

                // Only an exact "Y" turns conversion on. Any other value leaves the
                // configuration's default in place.
                if (strTemp == "Y")
                {
                    objTempConfiguration.ConvertPlainTextToHTML = true;
                }
		        objTempConfiguration.SetMainSignature(objSignature);
		        objReturnArray.Add(objTempConfiguration);
                log.Debug("LoadMailSignatures:Added to Cache:"+strName);
	        }
            log.Info("LoadMailSignatures:Signature loaded into cache:"+objReturnArray.Count);
	        log.Debug("LoadMailSignatures:END");

	        return objReturnArray;
	        
        }

        /// <summary>
        /// Groups the rows of SlcSubSignatureLinksTA into signature ID to sub-signature ID lists.
        /// Rows for one SigID must arrive together. For example, (5,1),(5,2),(7,3) gives {5:[1,2],
        /// 7:[3]}; if SigID 5 appeared again later, a second Add for key 5 would throw.
        /// </summary>
        Dictionary<int, List<int>> LoadSubSignatureLinks(SqlConnection conn)
        {
            
            int iSigID = 0;
            int iSigNo = 0;
            int iSubSigID;
            Dictionary<int, List<int>> objReturnArray;
            // Stays null until the first signature ID is seen, which also marks that there is no
            // earlier list to store.
            List<int> objSubSigs =null;

            log.Debug("LoadSigSignatureLinks:START");

            objReturnArray = new Dictionary<int, List<int>>();
	        SqlDataAdapter objAdaptor = new SqlDataAdapter();
	        DataTable objTable = new DataTable();

            log.Debug("LoadSigSignatureLinks:Runnign SQL");
	        objAdaptor.SelectCommand = new SqlCommand("SlcSubSignatureLinksTA",conn);
	        objAdaptor.SelectCommand.CommandType = CommandType.StoredProcedure;
    
            log.Debug("LoadSigSignatureLinks:Filling Table");
	        objAdaptor.Fill(objTable);
	        

	        foreach(DataRow row in objTable.Rows)
	        {
                iSigID = (int)row["SigID"];
		        iSubSigID = (int)row["SubSigID"];

		        // A change of SigID closes the previous group: its list is stored and a new list
		        // is started.
		        if(iSigNo!=iSigID)
		        {
			        log.Debug("LoadSigSignatureLinks:New ID:" + iSigID);
			        if(objSubSigs!=null)
			        {
				        objReturnArray.Add(iSigNo,objSubSigs);				        
			        }

			        objSubSigs = new List<int>();
			        iSigNo = iSigID;
		        }

		        objSubSigs.Add(iSubSigID);
		        log.Debug("LoadSigSignatureLinks:Adding:" + iSigID + ":" + iSubSigID);			
	        }
	        // Stores the last group after the loop. An empty result set leaves iSigID at 0, so
	        // nothing is added.
	        if(iSigID!=0)
	        {
		        objReturnArray.Add(iSigID,objSubSigs);
	        }

	        log.Debug("LoadSigSignatureLinks:END");
	        return objReturnArray;

        }

        /// <summary>
        /// Builds a MailSignature for each row of SlcSubSignaturesTA, keyed by SubSigID, with
        /// images embedded the same way as main signatures.
        /// </summary>
        Dictionary<int, MailSignature> LoadSubSignatures(SqlConnection conn)
        {
            Dictionary<int, MailSignature> objReturnSubSigs = new Dictionary<int, MailSignature>();

            string strName;
            string strMainSig;
            string strPlainSig;
            string strType;
            string strRuleName;
            string strFormula;
            int iSubSigID;
            string strGroup;

            log.Debug("LoadSubSignatures:START");

            SqlDataAdapter objAdaptor = new SqlDataAdapter();
            MailSignature objSignature;
            string strHeaderCode;
            DataTable objTable = new DataTable();

            log.Debug("LoadSubSignatures:Runnign SQL");

            objAdaptor.SelectCommand = new SqlCommand("SlcSubSignaturesTA", conn);
            objAdaptor.SelectCommand.CommandType = CommandType.StoredProcedure;
            
			
            log.Debug("LoadSubSignatures:Filling Table");
            objAdaptor.Fill(objTable);


            foreach (DataRow row in objTable.Rows)
            {
                iSubSigID = (int)row["SubSigID"];
                strName = row["SubSignatureName"].ToString();
                strMainSig = row["HTMLSignature"].ToString();
                strPlainSig = row["plainTextSignature"].ToString();

                strType = row["SubSigType"].ToString();              
                // The rule, formula and group columns default to an empty string. Which of them
                // matters depends on SubSigType.
                strRuleName = StringTools.GetColumnDataString(row, "SubSigRuleSelection", "");              
                strFormula = StringTools.GetColumnDataString(row, "SubSignatureFormula", "");
                strGroup = StringTools.GetColumnDataString(row, "selectionGroup", "");
                log.Debug("LoadSubSignatures:Adding:" + strName);

                objSignature = new MailSignature();
                // Must run before HTMLSignature is set, so the stored HTML already has cid: image
                // sources.
                LoadImageDataIntoMailSigObject(row, "SubSigImages", "SubSigImageIDS", ref strMainSig, ref objSignature, strName);

                objSignature.SignatureName = strName;
                objSignature.HTMLSignature = strMainSig;
                objSignature.PlainSignature = strPlainSig;
                
                switch (strType)
                {
                    case "A":
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_All;
                            break;
                        }
                    case "I":
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_InternalUsers;
                            break;
                        }
                    case "E":
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_ExternalUsers;
                            break;

                        }
                    case "R":
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_Rule;
                            break;
                        }
                    case "F":
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_NotesFormula;
                            break;
                        }

                    case "G":
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_SenderMemberOfAddresBookGroup;
                            break;
                        }

                    case "N":
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_SenderNOTMemberOfAddresBookGroup;
                            break;
                        }

                    default:
                        {
                            objSignature.SubSignatureType = SUBSIGBATURE_TYPE.SubSig_All; 
                            break;

                        }
                }


                strHeaderCode = StringTools.GetColumnDataString(row, "HeaderCode", "");
                objSignature.InsertType = GetEmailInsertType(row);
		        objSignature.InsertPosition = GetSignaturePlacement(row);
                objSignature.SubSignatureRuleName = strRuleName;
                objSignature.SubSignatureFormula = strFormula;

                objSignature.SubSignatureSenderSelectionGroup = strGroup;
                objSignature.HeaderCode = strHeaderCode;

                // A repeated SubSigID makes Add throw and aborts the load.
                objReturnSubSigs.Add(iSubSigID, objSignature);

                log.Debug("LoadSubSignatures:Added to Cache:" + strName);

            }
            log.Debug("LoadSubSignaturess:END");
            return objReturnSubSigs;


        }

        /// <summary>
        /// Finds a library by name (ignoring case when it came from LoadImageLibrary) and then asks
        /// it for the image. An unknown library logs an error and returns null.
        /// </summary>
        public SignatureImage GetImage(string strLibrary,string strName)
        {
            log.Debug("GetImage:Start:" + strName);
            SignatureImage objImage = null;
            if (m_dImageLibrary.ContainsKey(strLibrary))
            {
                objImage = m_dImageLibrary[strLibrary].GetImage(strName);
            }
            else
            {
                log.Fatal("GetImage:Attempt to open invalid library name:" + strLibrary);
                
            }
            log.Debug("GetImage:End");
            return objImage;
        }

        /// <summary>
        /// The Set methods replace a collection by reference, without copying it or logging counts.
        /// </summary>
        public void SetSignatureCache(List<SignatureConfiguration> objTempConfigurationCache)
        {
            m_objConfigurationCache = objTempConfigurationCache;
        }

        public void SetLookupCache(Dictionary<string, string> objTempLookupCache)
        {
            m_objLookupCache = objTempLookupCache;        
        }

        public void SetMetaData(MetaData objMetaData)
        {
            m_objMetaData = objMetaData;        
        }

        public void SetRules(Dictionary<string, string> dRules)
        {
            m_dRules = dRules;       
        }

        /// <summary>
        /// Loads the whole configuration over one connection. It returns true on success and false
        /// on an empty connection string, an invalid licence, a null loader result or any
        /// exception, which is logged. The loaded collections are kept in locals and copied into
        /// the fields only after every loader has returned. The licence object, the domain list,
        /// the disabled-user list and the cache ID are assigned during the load, so they can change
        /// even when the load fails.
        /// </summary>
        public bool LoadConfigurationFromSQLServer(bool bUpdateServer, string strConnectionString)
        {

            List<SignatureConfiguration> objTempConfigurationCache;
            Dictionary<string, string> objTempLookupCache;
            SqlConnection conn=null;
            Dictionary<int, MailSignature> objTempSubSigs;
            Dictionary<string, string> objTempRules;
            Dictionary<int, List<int>> objTempSubSigLinks;
            Dictionary<string, ImageLibrary> objTempImageLibrary;
            Dictionary<string, EmailModifier> objTempModifiers;
            List<int> objSubSigs;
            MetaData objTempMetaData;

            log.Debug("LoadConfigurationFromSQLServer:START");
            log.Info("-----Loading Config from SQL");

	        // Only the empty string is caught here. Other unusable strings fail when the
	        // connection opens and end in the catch below.
	        if (strConnectionString== "")
	        {
		        log.Fatal("There is no sql connection string");
		        return false;
	        }

	        conn = new SqlConnection(strConnectionString);
            try
            {
                log.Debug("LoadConfigurationFromSQLServer:Opening Connection");
                conn.Open();

                // Needs the directory from InitDirectory, so a cache built without one fails here.
                m_objLicences = new Licences(this.SignatureDirectory);

                // Every status other than LICENCE_OK stops the load and records an expired licence
                // through a separate connection opened by ServerSQLUpdate.
                switch (m_objLicences.LoadLicenceKeys(conn))
		        {
		        case LICENCE_STATUS.STATUS_LICENCEOK:
			        {
				        break;
			        }
		        default:
			        {
				        log.Fatal("You licence is invalid - unable to continue");
                        ServerSQLUpdate(SERVER_SQLUPDATE.LICENCE_EXPIRED,strConnectionString);
				        return false;
			        }
		        }

		        // Sub-signatures and their links are loaded before the main signatures; they are
		        // joined to each other only after all loaders finish.
		        objTempSubSigs = LoadSubSignatures(conn);
		        if (objTempSubSigs==null)
		        {
			        log.Debug("LoadConfigurationFromSQLServer:Failed to load Sub Signatures");
			        return false;
		        }
                objTempSubSigLinks = LoadSubSignatureLinks(conn);
		        if (objTempSubSigLinks == null)
		        {
			        log.Debug("LoadConfigurationFromSQLServer:Failed to load Sub Signature Links");
			        return false;
		        }

		        objTempConfigurationCache = LoadMailSignatures(conn);
		        if (objTempConfigurationCache==null)
		        {
			        log.Debug("LoadConfigurationFromSQLServer:Failed to load Mail Signatures");
			        return false;
		        }

		        objTempLookupCache = LoadLookups(conn);
		        if (objTempLookupCache == null)
		        {
			        log.Debug("LoadConfigurationFromSQLServer:Failed to load Lookups");
			        return false;
		        }

		        objTempRules= LoadRules(conn);
		        if (objTempRules == null)
		        {
			        log.Debug("LoadConfigurationFromSQLServer:Failed to load Rules");
			        return false;
		        }

                // LoadMetaData closes this shared connection and returns null on error, so the
                // load must stop here.
                objTempMetaData = LoadMetaData(conn);
		        if (objTempMetaData == null)
		        {
			        log.Debug("LoadConfigurationFromSQLServer:Failed to load MetaData");
			        return false;
		        }
                // The directory query for disabled users runs only when DropDisabledUsers was set
                // before this call.
                if (m_bDropDisabledUsers)
                {
                    m_strDisabledUsers = SignatureDirectory.LoadDisabledUsers();
                }
                else
                {
                    m_strDisabledUsers = new List<string>();
                }
                m_strAcceptedDomains = SignatureDirectory.LoadAcceptedDomains();
                   // Zero accepted domains is logged as fatal but does not stop the load.
                   if(m_strAcceptedDomains.Count==0)
                   {
                       log.Fatal("LoadConfigurationFromSQLServer:Load accepted domains returned 0");
                   
                   }
		        objTempImageLibrary = LoadImageLibrary(conn);
		        if (objTempImageLibrary == null)
		        {
			        log.Debug("LoadConfigurationFromSQLServer:Failed to load Image Library");
			        return false;
		        }

                objTempModifiers = LoadEmailModifiers(conn);
                if (objTempModifiers== null)
                {
                    log.Debug("LoadConfigurationFromSQLServer:Failed to load Email Modifiers");
                    return false;
                }


                // Must run before the licence update, because that call passes CacheID.
                GetCacheID(conn);
		        if (bUpdateServer)
		        {
			        // Records this server as up. The instance hash code and cache ID are the
			        // values passed with the record.
			        m_objLicences.PopulateLicenceDocumentInDatabase(conn, GetHashCode(), SERVER_STATUS.STATUS_UP,CacheID);
		        }
		        // From here the fields switch to the new data. Readers of the old collections keep
		        // their references; the old collections are not modified.
		        m_objConfigurationCache = objTempConfigurationCache;
		        m_objLookupCache = objTempLookupCache;
		        m_objSubSignatures=objTempSubSigs;		
		        m_iSubSigLinks=objTempSubSigLinks;
		        m_dRules= objTempRules;
                m_objMetaData = objTempMetaData;                
		        
		        m_dImageLibrary = objTempImageLibrary;
                m_dEmailModifier = objTempModifiers;
		
		        // Attaches sub-signatures to each signature in link order. A link to an unknown
		        // SubSigID is logged and skipped instead of failing the load.
		        foreach (SignatureConfiguration objTempConfig in m_objConfigurationCache)
		        {
			        if (m_iSubSigLinks.ContainsKey(objTempConfig.SignatureID))
			        {
				        objSubSigs = m_iSubSigLinks[objTempConfig.SignatureID];
				        foreach(int iSubSig in objSubSigs)
				        {
					        if (m_objSubSignatures.ContainsKey(iSubSig))
					        {
						        objTempConfig.AddSubSignature(m_objSubSignatures[iSubSig]);
						        log.Debug("LoadConfigurationFromSQLServer:Signature:"+objTempConfig.SignatureName+": Added subsig link:" + iSubSig);
					        }
					        else
					        {
						        log.Warn("LoadConfigurationFromSQLServer:Signature:"+objTempConfig.SignatureName+": has invalid subsig link:" + iSubSig);						
					        }
				        }
			        }
			        else
			        {
				        log.Debug("LoadConfigurationFromSQLServer:Signature does not have and SubSigs:"+objTempConfig.SignatureName);				
			        }
			        
		        }
                // The connection is closed on the success path and in the catch; a licence failure
                // or null loader result returns with it still open.
                conn.Close();
                log.Info("-----Loading Config from SQL:Completed loading configuration:" + CacheID);
                log.Debug("LoadConfigurationFromSQLServer:TRUE");
		        return true;
            }
            catch (Exception e)
            {
                log.Fatal("LoadConfigurationFromSQLServer:" + e.Message);
                log.Fatal(e.StackTrace.ToString());
                if(conn!=null)
                {
                    conn.Close();
                }
            }
            log.Debug("LoadConfigurationFromSQLServer:END-FALSE");
	     return false;
        }        

    }





}
