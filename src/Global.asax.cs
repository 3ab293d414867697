/*
 * Configures log4net from the application's configuration once at start-up. It then registers the
 * Web API attribute routes with a default api/{controller}/{id} route, and page routes that give
 * the admin pages their short addresses.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.Routing;

namespace BelsaTix
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();

            // Attribute routes, plus the default route that the route-less Put of UserController needs.
            GlobalConfiguration.Configure(config =>
            {
                config.MapHttpAttributeRoutes();
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{id}", new { id = RouteParameter.Optional });
            });

            RouteTable.Routes.MapPageRoute("Admin", "Admin", "~/Admin/Default.aspx");
            RouteTable.Routes.MapPageRoute("AdminLogin", "Admin/login", "~/Admin/Login.aspx");
            // The {hash} segment reaches SetPassword.aspx as the route value hash; the recovery
            // mails link to this address.
            RouteTable.Routes.MapPageRoute("SetPassword", "Admin/NuevaContrasenia/{hash}", "~/Admin/SetPassword.aspx");
        }
    }
}
