/*
 * Web API endpoints for registrations. Post validates a posted form, stores the registration
 * through Data.Register.Add and, for each selected company code found in Data.Company.ListAll,
 * passes an HTML email with the registration details to Data.Email.Save; it answers with the new
 * id or a negative code. Two role-restricted GET endpoints export registration data as Excel
 * through Functions.DataTableToExcel, one for admins and one for the caller's own company.
 */
using log4net;
using BelsaTix.Class;
using System;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web;
using System.Linq;
using System.Web.Http;

namespace BelsaTix.Controllers
{
    public class RegisterController : ApiController
    {
        [HttpPost]
        [Route("api/register")]
        public ViewModels.RegisterConfirmationViewModel Post()
        {
            ViewModels.RegisterConfirmationViewModel confirmationModel = new ViewModels.RegisterConfirmationViewModel();

            // Five fields are required: name, channelId, contact, companies and provinceId; any
            // missing or blank one sets Id to -3, which is returned before anything is stored.
            // city is optional.
            HttpRequest request = HttpContext.Current.Request;

            //  Validations
            if ((request.Form["name"] ?? "").Trim() == "")
                confirmationModel.Id = -3;
            if ((request.Form["channelId"] ?? "").Trim() == "")
                confirmationModel.Id = -3;
            if ((request.Form["contact"] ?? "").Trim() == "")
                confirmationModel.Id = -3;
            if ((request.Form["companies"] ?? "").Trim() == "")
                confirmationModel.Id = -3;
            if ((request.Form["provinceId"] ?? "").Trim() == "")
                confirmationModel.Id = -3;
            if (confirmationModel.Id == -3)
                return confirmationModel;

            // channelId and provinceId go through Convert.ToByte, which throws for non-numeric
            // text or values above 255, and no handler in this method catches that.
            ViewModels.RegisterViewModel model = new ViewModels.RegisterViewModel()
            {
                Name = request.Form["name"].ToString(),
                ChannelId = Convert.ToByte(request.Form["channelId"]),
                Contact = request.Form["contact"].ToString(),
                Companies = request.Form["companies"].ToString(),
                IP = Functions.GetVisitorIPAddress(),
                ProvinceId = Convert.ToByte(request.Form["provinceId"]),
                City = Convert.ToString(request.Form["city"])
            };

            // Add sets id through its out parameter; the emails below are passed on only when it
            // is positive, and its value is returned as Id either way.
            int id = 0;

            //  Si supera validaciones
            if (!string.IsNullOrEmpty(model.Companies))
            {
                String channelName;
                String provinceName;

                //	Save RegisterModel, Compañías enviadas y jobs de email
                Data.Register.Add(model, out id, out channelName, out provinceName);

                DataTable companies = Data.Company.ListAll();
                if (id > 0)
                {
                    //	Pasamos las companias seleccionadas
                    foreach (string companyCode in model.Companies.Split(','))
                    {
                        // Codes come from splitting the companies field on commas without
                        // trimming; single quotes are doubled so the code stays a literal in the
                        // DataTable filter, so X'Y becomes Code ='X''Y'.
                        DataRow[] company = companies.Select($"Code ='{companyCode.Replace("'", "''")}' ");

                        //Ya sé que los datos no vienen vacios, pero si faltara algo
                        if (company.Length > 0)
                        {
                            Data.Email.InvolvedEmail[] destinatarios;

                            // The company's Email is always the To recipient; EmailCC is added as
                            // CC only when it is neither null nor blank.
                            if (!company[0].IsNull("EmailCC") && !string.IsNullOrWhiteSpace((string)company[0]["EmailCC"]))
                                destinatarios = new Data.Email.InvolvedEmail[] {
                            new Data.Email.InvolvedEmail { Email = (string)company[0]["Email"], EmailToType = Data.Email.EmailToType.To },
                            new Data.Email.InvolvedEmail { Email = (string)company[0]["EmailCC"], EmailToType = Data.Email.EmailToType.CC }
                        };
                            else
                                destinatarios = new Data.Email.InvolvedEmail[] {
                            new Data.Email.InvolvedEmail { Email = (string)company[0]["Email"], EmailToType = Data.Email.EmailToType.To }
                        };
                            // The registration id goes with the recipients and the placeholder
                            // pairs, whose values come from the model, the company row and the
                            // channel and province name lookups; Price must be a decimal column
                            // for the cast.
                            Data.Email.Save(
                                1,
                                Data.Email.MessageType.Html,
                                id,
                                destinatarios,
                                new Tuple<string, string>[] {
                            new Tuple<string, string>("{{NAME}}", model.Name),
                            new Tuple<string, string>("{{CHANNEL}}", Data.Register.GetChannelName(model.ChannelId)),
                            new Tuple<string, string>("{{CONTACT}}",model.Contact),
                            new Tuple<string, string>("{{PRICE}}",((Decimal)company[0]["Price"]).ToString()),
                            new Tuple<string, string>("{{BASEURL}}",Functions.BaseSiteUrl),
                            new Tuple<string, string>("{{COMPANYNAME}}",company[0]["Name"].ToString()),
                            new Tuple<string, string>("{{INSURANCE}}",company[0]["InsuranceName"].ToString()),
                            new Tuple<string, string>("{{PROVINCE}}",Data.Register.GetProvinceName(model.ProvinceId)),
                            new Tuple<string, string>("{{CITY}}",model.City),
                        },
                                null
                            );
                        }
                    }
                }
            }
            confirmationModel.Id = id;
            return confirmationModel;
        }

        public static string GetLocalIPAddress()
        {
            // Returns the first IPv4 address in this machine's host entry and throws when there is
            // none.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        [HttpGet]
        [Route("api/register/downloadAdminExcel")]
        [Authorize(Roles = "Admin")]
        public HttpResponseMessage GetAdminExcel()
        {
            try
            {
                // Response buffering is switched on before the export; any failure is logged and
                // rethrown with throw, which keeps the original stack trace.
                HttpContext.Current.Response.Buffer = true;
                var dtRoles = Data.Register.GetAdministrativeDataForExcel();
                // The file name is Registrados_ followed by the date as yyyyMMdd, and the sheet is
                // named Registrados.
                return Functions.DataTableToExcel(dtRoles, "Registrados_" + DateTime.Now.ToString("yyyyMMdd"), "Registrados");
            }
            catch (Exception Ex)
            {
                Log.General.Error(Ex);
                throw;
            }
        }

        [HttpGet]
        [Route("api/register/downloadExcel")]
        [Authorize(Roles = "Aseguradora")]
        public HttpResponseMessage GetExcel()
        {
            try
            {
                string username = HttpContext.Current.User.Identity.Name;
                // The company id is read from the logged-in user's row, and the export is
                // requested for that id only; CompanyId must be an int for the cast.
                Int32 companyId = (Int32)Data.User.Get(username)["CompanyId"];
                HttpContext.Current.Response.Buffer = true;
                var dtRoles = Data.Register.GetDataForExcel(companyId);
                return Functions.DataTableToExcel(dtRoles, "Registrados_" + DateTime.Now.ToString("yyyyMMdd"), "Registrados");
            }
            catch (Exception Ex)
            {
                Log.General.Error(Ex);
                throw;
            }
        }
    }
}
