/*
 * Maps a source-directory enum value to a new directory implementation, either the Active
 * Directory or the Graph API variant, and logs the lookup and the creation.
 */
namespace SELSARIO.MailSignature
{
    public static class DirectoryHelper
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DirectoryHelper));

        /// <summary>
        /// Builds a fresh instance on each call. Any enum value other than the two handled cases
        /// leaves dirResult null, so callers must check the result for null.
        /// </summary>
        public static DirectoryFunctions GetDirectory(MailSignatureEnumerations.SOURCE_DIRECTORY eDir)
        {
            log.Debug("GetDirectory-Looking for Directory:" + eDir.ToString());
            DirectoryFunctions dirResult = null;
            switch (eDir)
            {
                case MailSignatureEnumerations.SOURCE_DIRECTORY.SOURCE_DIRECTORY_ACTIVEDIRECTORY:
                    dirResult = new DirectoryFunctions_AD();
                    log.Info("GetDirectory-Created Directory:" + eDir.ToString());
                    break;
                case MailSignatureEnumerations.SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI:
                    dirResult = new DirectoryFunctions_GraphAPI();
                    log.Info("GetDirectory-Created Directory2:" + eDir.ToString());
                    break;
            }
            log.Debug("GetDirectory-END");
            return dirResult;
        }
    }
}
