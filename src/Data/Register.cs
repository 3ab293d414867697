/*
 * Data access for registrations and their lookup lists, with each method opening its own command.
 * Add stores a registration inside a serializable transaction and returns the new id through a
 * stored procedure output parameter. The lookups and Export call stored procedures, while the two
 * spreadsheet queries are inline SQL joining Register to Channel and Province.
 */
using Log = BelsaTix.Class.Log;
using Scientia.Data.SqlClient;
using System.Data;
using BelsaTix.ViewModels;
using System;

namespace BelsaTix.Data
{
    public static class Register
    {
        internal static void Add(RegisterViewModel Register, out int RegisterId, out string AccessKey, out string Due)
        {
            // C# requires every out parameter to be assigned before a normal return; AccessKey and
            // Due get null here and keep it, while RegisterId is assigned only after the commit.
            AccessKey = null;
            Due = null;

            using (SqlCommand command = new SqlCommand())
            {
                try
                {
                    //Available levels: "Unspecified", "Chaos", "ReadUncommitted", "ReadCommitted", "RepeatableRead", "Serializable", "Snapshot"
                    command.BeginTransaction(IsolationLevel.Serializable);

                    command.CommandText = "Register_Add";
                    command.CommandType = CommandType.StoredProcedure;
                    // Each size caps the value at the declared width; ProvinceId and ChannelId go
                    // as TinyInt, which holds 0 to 255.
                    command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = Register.Name;
                    command.Parameters.Add("@City", SqlDbType.NVarChar, 50).Value = Register.City;
                    command.Parameters.Add("@ProvinceId", SqlDbType.TinyInt).Value = Register.ProvinceId;
                    command.Parameters.Add("@ChannelId", SqlDbType.TinyInt).Value = Register.ChannelId;
                    command.Parameters.Add("@Contact", SqlDbType.NVarChar, 255).Value = Register.Contact;
                    command.Parameters.Add("@Companies", SqlDbType.VarChar, 255).Value = Register.Companies;
                    command.Parameters.Add("@IP", SqlDbType.VarChar, 50).Value = Register.IP;
                    // @RegisterId carries no input value and is marked Output, so the procedure
                    // fills it with the new registration's id.
                    command.Parameters.Add("@RegisterId", SqlDbType.Int);
                    command.Parameters["@RegisterId"].Direction = ParameterDirection.Output;
                    command.ExecuteNonQuery();
                    command.Commit();
                    // Convert.ToInt32 turns the boxed output value into an int; it is read after
                    // Commit, from the value the procedure set.
                    RegisterId = Convert.ToInt32(command.Parameters["@RegisterId"].Value);
                }
                catch (Exception ex)
                {
                    Log.General.Error(ex);
                    // Rollback undoes what the procedure wrote under the serializable transaction
                    // before the exception is rethrown.
                    command.Rollback();
                    throw;
                }
            }
        }

        internal static IDataReader Export()
        {
            // Hands back the reader from the static helper without reading any rows here; the
            // caller reads them.
            return SqlCommand.ExecuteReader("Register_ExportAll", CommandType.StoredProcedure);
        }

        /// <summary>
        /// Gets the channels.
        /// </summary>
        /// <returns>DataTable.</returns>
        public static DataTable GetChannels()
        {
            using (SqlCommand command = new SqlCommand())
            {
                command.CommandText = "Channel_ListAll";
                command.CommandType = CommandType.StoredProcedure;
                return command.ExecuteDataTable();
            }
        }

        /// <summary>
        /// Gets the name of the channel.
        /// </summary>
        /// <param name="ChannelId">The channel identifier.</param>
        /// <returns>System.String.</returns>
        public static string GetChannelName(byte ChannelId)
        {
            using (SqlCommand command = new SqlCommand())
            {
                command.CommandText = "Channel_GetName";
                command.CommandType = CommandType.StoredProcedure;
                // The byte id fits the TinyInt parameter directly, and the procedure's single
                // value comes back as a string.
                command.Parameters.Add("@ChannelId", SqlDbType.TinyInt).Value = ChannelId;
                return command.ExecuteString();
            }
        }

        /// <summary>
        /// Gets the name of the province.
        /// </summary>
        /// <param name="ProvinceId">The province identifier.</param>
        /// <returns>System.String.</returns>
        public static string GetProvinceName(byte ProvinceId)
        {
            using (SqlCommand command = new SqlCommand())
            {
                command.CommandText = "Province_GetName";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@ProvinceId", SqlDbType.TinyInt).Value = ProvinceId;
                return command.ExecuteString();
            }
        }

        public static DataTable GetAdministrativeDataForExcel()
        {
            using (SqlCommand command = new SqlCommand())
            {
                // The export joins and formats every registration, so the underlying command is
                // given a long timeout.
                command.Command.CommandTimeout = 300000;

                // Style 103 formats CreatedOn as dd/mm/yyyy and style 108 as hh:mi:ss, joined by a
                // space; the inner joins drop registers whose channel or province row is missing,
                // and the requested insurances column comes from a database function called with
                // each register's id.
                string query = @" SELECT         R.[Name] [Nombre],         P.[Name] [Provincia],         R.[City] [Localidad],         C.[Name] [Canal de comuncación],         dbo.GetCompanyDetailsByRegister(R.RegisterId) as [Seguros solicitados],        R.[Contact] [Email/Teléfono],         R.[IP] [IP de Registro],         CONVERT(VARCHAR(10), R.[CreatedOn], 103) + ' ' + CONVERT(VARCHAR, R.[CreatedOn], 108) [Fecha de alta]  FROM Register R inner Join Channel C on C.ChannelId=R.ChannelId inner Join Province P on P.ProvinceId=R.ProvinceId";
                command.CommandText = query;
                command.CommandType = System.Data.CommandType.Text;

                return command.ExecuteDataTable();
            }
        }

        public static DataTable GetDataForExcel(int CompanyId)
        {
            using (SqlCommand command = new SqlCommand())
            {
                command.Command.CommandTimeout = 300000;

                // Same columns as the administrative export minus the insurance list, limited by
                // EXISTS to registers linked to the given company in Register_Company, so a
                // register linked twice still appears once.
                string query = @" SELECT         R.[Name] [Nombre],         P.[Name] [Provincia],         R.[City] [Localidad],         C.[Name] [Canal de comuncación],         R.[Contact] [Email/Teléfono],         R.[IP] [IP de Registro],         CONVERT(VARCHAR(10), R.[CreatedOn], 103) + ' ' + CONVERT(VARCHAR, R.[CreatedOn], 108) [Fecha de alta]  FROM Register R inner Join Channel C on C.ChannelId=R.ChannelId inner Join Province P on P.ProvinceId=R.ProvinceId where exists (select 1 from [dbo].[Register_Company] RC where RC.RegisterId=R.RegisterId and RC.CompanyId = @CompanyId)";
                command.CommandText = query;
                // The company id is bound as a parameter rather than written into the SQL text.
                command.Parameters.Add("@CompanyId", SqlDbType.TinyInt).Value = CompanyId;
                command.CommandType = System.Data.CommandType.Text;

                return command.ExecuteDataTable();
            }
        }
    }
}
