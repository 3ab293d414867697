using Log = BelsaTix.Class.Log;
using Scientia.Data.SqlClient;
using System;
using System.Data;

namespace BelsaTix.Data
{
    /// <summary>
    /// The mail queue: messages made from templates, their recipients and their sending result.
    /// </summary>
    public static class Email
    {
        public enum EmailToType : byte
        {
            To = 1,
            CC = 2,
            BCO = 3,
            ReplyTo = 4
        }

        public enum MessageType : byte
        {
            Html = 1
        }

        public enum SentStatusType : byte
        {
            OK = 1,
            Error = 2,
            Cancel = 3
        }

        public class InvolvedEmail
        {
            public string Email { get; set; }
            public EmailToType EmailToType { get; set; }
        }

        /// <summary>
        /// Queues a message made from the template, with each placeholder of the subject and the
        /// bodies replaced by its value, together with its recipients, in one transaction.
        /// Attachments are not stored; every caller passes null.
        /// </summary>
        internal static int Save(int templateId, MessageType messageType, int? registerId, InvolvedEmail[] recipients, Tuple<string, string>[] values, string[] attachments)
        {
            DataRow template;
            using (SqlCommand command = new SqlCommand("EmailTemplate_Get", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@TemplateId", SqlDbType.Int).Value = templateId;
                template = command.ExecuteDataRow();
            }

            Func<string, object> fill = column =>
            {
                if (template.IsNull(column))
                    return DBNull.Value;
                string text = (string)template[column];
                foreach (Tuple<string, string> value in values)
                    text = text.Replace(value.Item1, value.Item2);
                return text;
            };

            using (SqlCommand command = new SqlCommand())
            {
                try
                {
                    command.BeginTransaction(IsolationLevel.ReadCommitted);

                    command.CommandText = "Email_Add";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@TemplateId", SqlDbType.Int).Value = templateId;
                    command.Parameters.Add("@MessageTypeId", SqlDbType.TinyInt).Value = (byte)messageType;
                    command.Parameters.Add("@RegisterId", SqlDbType.Int).Value = (object)registerId ?? DBNull.Value;
                    command.Parameters.Add("@Subject", SqlDbType.NVarChar, 255).Value = fill("Subject");
                    command.Parameters.Add("@BodyHtml", SqlDbType.NText).Value = fill("BodyHtml");
                    command.Parameters.Add("@BodyPlainText", SqlDbType.NText).Value = fill("BodyPlainText");
                    int emailId = command.ExecuteReturnInt32();

                    command.CommandText = "EmailTo_Add";
                    foreach (InvolvedEmail recipient in recipients)
                    {
                        command.Parameters.Clear();
                        command.Parameters.Add("@EmailId", SqlDbType.Int).Value = emailId;
                        command.Parameters.Add("@EmailToTypeId", SqlDbType.TinyInt).Value = (byte)recipient.EmailToType;
                        command.Parameters.Add("@Email", SqlDbType.VarChar, 255).Value = recipient.Email;
                        command.ExecuteNonQuery();
                    }

                    command.Commit();
                    return emailId;
                }
                catch (Exception ex)
                {
                    Log.General.Error(ex);
                    command.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the messages not yet sent: the first table holds their recipients (EmailId,
        /// EmailToTypeId, Email), the second the messages (EmailId, Subject, BodyHtml,
        /// BodyPlainText). The messages are read first, so each of them has its recipients.
        /// </summary>
        internal static DataSet ListPending()
        {
            DataTable messages;
            using (SqlCommand command = new SqlCommand("Email_ListPending", CommandType.StoredProcedure))
            {
                messages = command.ExecuteDataTable();
            }

            DataSet ds = new DataSet();
            using (SqlCommand command = new SqlCommand("EmailTo_ListPending", CommandType.StoredProcedure))
            {
                ds.Tables.Add(command.ExecuteDataTable());
            }
            ds.Tables.Add(messages);
            return ds;
        }

        /// <summary>
        /// Records the sending result of a message, which then leaves the pending list.
        /// </summary>
        internal static void SaveSent(int emailId, SentStatusType status, string message)
        {
            using (SqlCommand command = new SqlCommand("Email_SaveSent", CommandType.StoredProcedure))
            {
                command.Parameters.Add("@EmailId", SqlDbType.Int).Value = emailId;
                command.Parameters.Add("@SentStatusTypeId", SqlDbType.TinyInt).Value = (byte)status;
                command.Parameters.Add("@Message", SqlDbType.NText).Value = (object)message ?? DBNull.Value;
                command.ExecuteNonQuery();
            }
        }
    }
}
