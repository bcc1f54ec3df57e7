/*
 * Handles the ASP.NET application start and end events. Start configures log4net from the
 * application's config before anything logs, then registers areas and routes. It logs the
 * assembly's file version and the name of each active appender, then builds the signature cache
 * once and logs its size. A failure there is logged and the site still starts. End calls the Redis
 * store's unsubscribe between two log lines.
 */
namespace LocalSignatures
{
    using System;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;
    using System.Reflection;
    using System.Diagnostics;
    using log4net;
    using LocalSignatures.Interfaces;

    public class MvcApplication : System.Web.HttpApplication
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(MvcApplication));
        private void Application_End(object sender, EventArgs e)
        {
            m_log.Info("-----------------------Application End----------------------------------");
            Classes.RedisStore.DoUnsubscribe();

            m_log.Info("-----------------------Application End completed----------------------------------");
        }
        protected void Application_Start()
        {
            // Must come first, because log lines written before configuration have no appenders to
            // go to.
            log4net.Config.XmlConfigurator.Configure();
            AreaRegistration.RegisterAllAreas();
           
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            var objAppenders = log4net.LogManager.GetRepository().GetAppenders();

            m_log.Info("-----------------------Application Start("+version+")----------------------------------");
            foreach(var objAppender in objAppenders)
            {
                m_log.Info("Logger running:"+objAppender.Name);
            }

            try
            {
                ISignatureCache objCache = Classes.SignatureCache.GetSignatureCache();
                m_log.Info("Cache count:" + objCache.GetCustomerListSize().ToString());
            }
            catch (Exception ex)
            {
                // The pages still serve; each signature request tries to build the cache again.
                m_log.Fatal("Application Start: the signature cache was not built:" + ex.Message);
            }
            

            m_log.Info("-----------------------Application Start Completed----------------------------------");
        }
    }
}
