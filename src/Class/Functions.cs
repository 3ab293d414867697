/*
 * Shared web helpers: turning a DataTable or data reader into a downloadable Excel
 * HttpResponseMessage, reading the caller's IP address and building the site's base URL from the
 * current request. The Excel overloads differ in format and failure handling: the DataTable one
 * produces xlsx and lets export errors propagate, while the reader one produces xls and falls back
 * to the HTML page in EXPORT_ERROR_MSG.
 */
using Scientia.Data.ExcelClient;
using System;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Web;

namespace BelsaTix.Class
{
    public static class Functions
    {
        /// <summary>
        /// HTML page sent in place of the file when the reader export fails; it offers a link that
        /// closes the window.
        /// </summary>
        const string EXPORT_ERROR_MSG = @"
        <!DOCTYPE html>
        <html lang=""es"">
        <head runat = ""server"" >
            <link href=""/css/bootstrap.css"" rel=""stylesheet"">
            <link href=""/css/style.css"" rel=""stylesheet"">
            <link href=""/fonts/fonts.css"" rel=""stylesheet"">
            <link href=""/css/animate.css"" rel=""stylesheet"">
            <link href=""/css/swiper.min.css"" rel=""stylesheet"">
            <script src=""/js/jquery-1.12.4.js""></script>
            <script src=""/js/swiper.min.js""></script>
            <script src=""/js/bootstrap.min.js""></script>
            <script src=""/js/main.js""></script>
            <script src=""/js/wow.js""></script>
        </head>
        <body id=""bodyNode"" runat=""server"">
 
 
            <br>
            <center>Se ha producido un error generando el archivo, por favor reintente la operaci&oacute;n</center>
            <br>
            <br>
            <center><a href=""javascript:window.close();"">CERRAR</a></center>
        </body>
        </html>";

        internal static HttpResponseMessage DataTableToExcel(DataTable table, String filename = "file", String solapa = "Detalles")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(ExcelExport.ExportToBytes(ExcelExport.Format.Xlsx, table, solapa, true))
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            // The .xlsx extension is appended to filename, so callers pass the name without one.
            response.Content.Headers.Add("Content-Disposition", String.Format("attachment;filename=\"{0}.xlsx\"", filename));
            return response;
        }

        internal static HttpResponseMessage DataTableToExcel(IDataReader reader, String filename = "file", String solapa = "Detalles")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            try
            {
                // A failure while exporting or setting headers lands in the catch, which still
                // answers with status OK but with HTML content instead of a file.
                response.Content = new StreamContent(new System.IO.MemoryStream(ExcelExport.ExportToBytes(reader, solapa, false)));
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
                response.Content.Headers.Add("Content-Disposition", String.Format("attachment;filename=\"{0}.xls\"", filename));
                return response;
            }
            catch
            {
                response.Content = new StringContent(EXPORT_ERROR_MSG);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
                return response;
            }
        }

        public static string GetVisitorIPAddress()
        {
            try
            {
                // Recuperar el objeto HttpContext actual
                HttpContext context = HttpContext.Current;
                // The first address in a comma-separated X-Forwarded-For list is taken as is,
                // without trimming, so two addresses separated by a comma and a space yield the
                // first one; with no header, REMOTE_ADDR is used.
                string ipAddress = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

                if (!string.IsNullOrEmpty(ipAddress))
                {
                    string[] addresses = ipAddress.Split(',');
                    if (addresses.Length != 0)
                    {
                        return addresses[0];
                    }
                }

                return context.Request.ServerVariables["REMOTE_ADDR"];
            }
            catch
            {
                // Any exception, such as there being no current HttpContext, gives an empty
                // string.
                return "";
            }
        }

        public static string BaseSiteUrl
        {
            get
            {
                HttpContext context = HttpContext.Current;
                // ApplicationPath is "/" at the site root and trims to empty, so the result never
                // ends in a slash and callers append paths that start with "/".
                string url = context.Request.Url.Scheme + @"://" + context.Request.Url.Authority + context.Request.ApplicationPath.TrimEnd('/');
                return url;
            }
        }
    }
}
