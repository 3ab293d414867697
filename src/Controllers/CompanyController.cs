/*
 * Serves an HTTP GET route that passes the companies segment of the URL to the data layer and
 * returns the decimal total it gives back; any exception is logged and rethrown unchanged.
 */
using System;
using System.Web.Http;
using BelsaTix.Data;
using BelsaTix.Security;
using BelsaTix.ViewModels;
using Log = BelsaTix.Class.Log;

namespace BelsaTix.Controllers
{
    /// <summary>
    /// Provides access to the companies data in the database.
    /// </summary>
    public class CompanyController : ApiController
    {
        [HttpGet]
        [Route("api/company/totalprice/{companies}")]
        public decimal GetTotalPrice(string companies)
        {
            try
            {
                return Data.Company.GetInsuranceTotalPrice(companies);
            }
            catch (Exception ex)
            {
                Log.General.Error(ex);
                throw;
            }
        }
    }
}
