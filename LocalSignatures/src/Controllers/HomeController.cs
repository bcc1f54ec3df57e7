    /*
     * Serves the landing page and the add-in manifest XML that a mail client installs. Index works
     * out the site's base address. Depending on the server setting, it points the view either at
     * the manifest actions below or at static XML files at the site root. Each manifest action
     * reads a template from ~/files, puts the same base address in place of every [hostname]
     * placeholder and returns it as text/xml. The debug variant also overwrites the id and the two
     * name elements before returning.
     */
    using System;
    using System.Web;
    using System.Web.Mvc;
    using System.IO;

    using System.Xml;
    namespace LocalSignatures.Controllers
    {
    using log4net;
    public class HomeController : Controller
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(HomeController));
        public ActionResult Index()
        {

            string strBaseURL;
            strBaseURL = this.Request.Url.GetLeftPart(UriPartial.Authority).ToString();
            if (this.Request.ApplicationPath != "/")
            {
                strBaseURL += this.Request.ApplicationPath;
            }
         
            // Both branches give the view a URL and a preview URL; only this branch sets
            // ViewBag.Exchange, so the view sees it unset otherwise.
            if(Classes.Settings.IsExchangeServer())
            {
                ViewBag.Exchange = true;
                ViewBag.URL = strBaseURL + "/home/manifest";
                ViewBag.URLPreview= strBaseURL + "/home/manifestpreview";
            }
            else
            {
                // These point at files under the site root rather than at the actions below, so no
                // [hostname] substitution is done for them here.
                ViewBag.URL = strBaseURL + "/manifest.xml";
                ViewBag.URLPreview = strBaseURL + "/previewmanifest.xml";
            }
            return View();
        }

        [AllowAnonymous]
        public ActionResult manifest()
        {
            string strBaseURL;
            // Server.MapPath turns the ~ path into a disk path; if the template file is missing,
            // ReadAllText throws and the request fails.
            string strXML = System.IO.File.ReadAllText(Server.MapPath("~/files/dummy.xml"));
            m_log.Info("Request.ApplicationPath:" + this.Request.ApplicationPath);
            strBaseURL = this.Request.Url.GetLeftPart(UriPartial.Authority).ToString();
            if (this.Request.ApplicationPath != "/")
            {
                strBaseURL += this.Request.ApplicationPath;
            }
           
            // String.Replace swaps every occurrence, so the template may use the placeholder any
            // number of times.
            strXML = strXML.Replace("[hostname]", strBaseURL);
            // Encoding.ASCII writes any non-ASCII character as '?', so the template and the base
            // address need to stay within ASCII.
            return File(System.Text.Encoding.ASCII.GetBytes(strXML), "text/xml");
        }
        [AllowAnonymous]
        public ActionResult manifestpreview()
        {
            string strBaseURL;
            string strXML = System.IO.File.ReadAllText(Server.MapPath("~/files/dummypreview.xml"));
          
            strBaseURL = this.Request.Url.GetLeftPart(UriPartial.Authority).ToString();
            if (this.Request.ApplicationPath != "/")
            {
                strBaseURL += this.Request.ApplicationPath;
            }
         
            strXML = strXML.Replace("[hostname]", strBaseURL);
            return File(System.Text.Encoding.ASCII.GetBytes(strXML), "text/xml");
        }
        [AllowAnonymous]
        public ActionResult manifestdebug()
        {
            string strBaseURL;
            string strXML = System.IO.File.ReadAllText(Server.MapPath("~/files/dummy.xml"));
         
            strBaseURL = this.Request.Url.GetLeftPart(UriPartial.Authority).ToString();
            if (this.Request.ApplicationPath != "/")
            {
                strBaseURL += this.Request.ApplicationPath;
            }
           
            strXML = strXML.Replace("[hostname]", strBaseURL);
            XmlDocument document = new XmlDocument();
            // LoadXml throws if the text after substitution is not well-formed XML.
            document.LoadXml(strXML);
            System.Xml.XmlElement rootNode = document.DocumentElement;
            System.Xml.XmlNamespaceManager manager = new System.Xml.XmlNamespaceManager(document.NameTable);

            // XPath names without a prefix match only elements in no namespace, so the manifest
            // namespace is bound to the def prefix for the queries below.
            manager.AddNamespace("def", "http://schemas.microsoft.com/office/appforoffice/1.1");

            // //def:Id takes the first Id in document order anywhere in the tree; SelectSingleNode
            // returns null when there is none, so all three elements must be in the template or
            // these lines throw.
            rootNode.SelectSingleNode("//def:Id", manager).InnerText = "6116F119-E16F-7777-7777-F4698870F189";
            rootNode.SelectSingleNode("//def:ProviderName", manager).InnerText = "CMS Debug";
            rootNode.SelectSingleNode("//def:DisplayName", manager).InnerText = "CMS Debug";
            
            // OuterXml serialises the edited document, and the same ASCII rule applies as in
            // manifest.
            return File(System.Text.Encoding.ASCII.GetBytes(document.OuterXml), "text/xml");
        }

    }
    }
