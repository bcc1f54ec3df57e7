/*
 * Loads the configuration for the given directory source from SQL Server and, only if that load
 * succeeds, asks the server to recount licensed users; the method returns 0 either way.
 */
using System.DirectoryServices;
using System.Security;
using System.DirectoryServices.AccountManagement;
namespace SELSARIO.MailSignature
{
  public class LicencedUsers
  {
    public int RunLicencedUserCount(string strConnectionString, SELSARIO.MailSignatureEnumerations.SOURCE_DIRECTORY eDir)
    {
      SignatureConfigurationCache s1 = new SignatureConfigurationCache(eDir);
      if (s1.LoadConfigurationFromSQLServer(false, strConnectionString))
      {
        s1.ServerSQLUpdate(MailSignatureEnumerations.SERVER_SQLUPDATE.LICENCE_COUNTUSERS, strConnectionString);
      }
      return 0;
    }
  }
}
