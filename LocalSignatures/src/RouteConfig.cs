/*
 * Registers the URL routes at start-up; they are tried in order. Requests for .axd handlers are
 * left out, Default maps controller/action/id with Home/Index as the fallback, and a second route
 * gives ImagesEx its two parameters.
 */
namespace LocalSignatures
{
    using System;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;

    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                "Default", // Route name
                "{controller}/{action}/{id}", // URL with parameters
                new { controller = "Home", action = "Index", id = UrlParameter.Optional } // Parameter defaults
            );

            // Default allows at most three segments, so only four-segment URLs such as
            // LocalSignatures/ImagesEx/5/abc fall through to this route.
            routes.MapRoute(
                "LocalSignatures", // Route name
                "LocalSignatures/ImagesEx/{iCustID}/{strHash}", // URL with parameters
                new { controller = "LocalSignatures", action = "ImagesEx", iCustID = UrlParameter.Optional, strHash = UrlParameter.Optional } // Parameter defaults
            );
        }
    }
}
