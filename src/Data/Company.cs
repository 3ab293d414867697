using Scientia.Data.SqlClient;
using System;
using System.Data;

namespace BelsaTix.Data
{
    /// <summary>
    /// Insurance companies.
    /// </summary>
    public static class Company
    {
        /// <summary>
        /// Lists every company with its Code, Name, InsuranceName, Email, EmailCC and Price.
        /// </summary>
        internal static DataTable ListAll()
        {
            using (SqlCommand command = new SqlCommand("Company_ListAll", CommandType.StoredProcedure))
            {
                return command.ExecuteDataTable();
            }
        }

        /// <summary>
        /// Sums the prices of the companies whose codes are given, separated by commas.
        /// </summary>
        internal static decimal GetInsuranceTotalPrice(string companies)
        {
            using (SqlCommand command = new SqlCommand("Company_GetInsuranceTotalPrice", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@Companies", SqlDbType.VarChar, 255).Value = companies;
                return Convert.ToDecimal(command.ExecuteDataRow()[0]);
            }
        }
    }
}
