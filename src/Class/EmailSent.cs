/*
 * Sends queued emails over SMTP with MailKit and records the outcome of each one. Execute reads a
 * DataSet from Data.Email.ListPending whose first table holds recipients keyed by EmailId and
 * whose second holds the messages. It connects and authenticates once using the smtp section of
 * the configuration, collects all recipients into a list, then for each message picks that
 * message's recipients, builds the MIME body and sends it. Each message that is reached ends with
 * a call to Data.Email.SaveSent carrying OK, Cancel or Error and an optional text, so one failing
 * message does not stop the rest.
 */
using System;
using System.Linq;
using System.Web;
using System.Net.Configuration;
using System.Configuration;
using System.Data;
using System.Collections.Generic;

namespace BelsaTix.Class
{
    public static class EmailSent
    {
        public static void Execute()
        {
            // dest, msg and sendingResult live outside the loop so the catch block can read the
            // status and text reached for the current message.
            List<Tuple<int, Data.Email.EmailToType, string>> dest = null;
            string msg = null;
            Data.Email.SentStatusType sendingResult = Data.Email.SentStatusType.OK;
            //EmailSent configuration
            SmtpSection secEmail = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");

            using (DataSet dsEmailsPendientes = Data.Email.ListPending())
            {
                
                using (DataTableReader objDTR = dsEmailsPendientes.CreateDataReader())
                {
                    // HasRows looks at the first table, the recipients; with none the method
                    // returns before connecting, even if the second table has messages.
                    if (!objDTR.HasRows)
                        return;

                    using (MailKit.Net.Smtp.SmtpClient client = new MailKit.Net.Smtp.SmtpClient())
                    {
                        client.Connect(secEmail.Network.Host, secEmail.Network.Port, secEmail.Network.EnableSsl);
                        client.Authenticate(secEmail.Network.UserName, secEmail.Network.Password);

                        dest = new List<Tuple<int, Data.Email.EmailToType, string>>();
                        while (objDTR.Read())
                        {
                            // The casts unbox exactly: EmailId must be stored as an int and
                            // EmailToTypeId as a byte, or an InvalidCastException ends the method,
                            // since this loop is outside the per-message try.
                            dest.Add(new Tuple<int, Data.Email.EmailToType, string>
                                ((int)objDTR["EmailId"],
                                (Data.Email.EmailToType)(byte)objDTR["EmailToTypeId"],
                                objDTR["Email"].ToString()));
                        }
                        // NextResult moves the reader to the second table, the messages
                        // themselves.
                        if (objDTR.NextResult())
                        {
                            while (objDTR.Read())
                            {
                                try
                                {
                                    using (MimeKit.MimeMessage emailMessage = new MimeKit.MimeMessage())
                                    {
                                        //EMAIL MESSAGE
                                        emailMessage.From.Add(new MimeKit.MailboxAddress(secEmail.From, secEmail.From));

                                        // Reset per message so a Cancel status or text from the
                                        // previous message cannot leak into this one's record.
                                        msg = null;
                                        sendingResult = Data.Email.SentStatusType.OK;

                                        //SERIALIZAR IEnumerable A ARRAY
                                        var recipientsEmail = dest
                                            .Where(e => e.Item1 == (int)objDTR["EmailId"])
                                            .Select(e => new Tuple<Data.Email.EmailToType, string>(e.Item2, e.Item3))
                                            .ToArray();

                                        // ToArray never returns null, so only the empty case
                                        // applies; the message is still built, and if sending it
                                        // then throws, the catch sees Cancel and records this
                                        // text.
                                        if(recipientsEmail == null || recipientsEmail.Count() == 0)
                                        {
                                            msg = "No se encontraron recipientes";
                                            sendingResult = Data.Email.SentStatusType.Cancel;
                                        }

                                        foreach (var recepient in recipientsEmail)
                                        {
                                            string sendTo = recepient.Item2;
                                            // Each recipient lands in the header list for its
                                            // type; types without a case here are skipped.
                                            switch (recepient.Item1)
                                            {
                                                case Data.Email.EmailToType.ReplyTo:
                                                    emailMessage.ReplyTo.Add(new MimeKit.MailboxAddress(sendTo, sendTo));
                                                    break;
                                                case Data.Email.EmailToType.To:
                                                    emailMessage.To.Add(new MimeKit.MailboxAddress(sendTo, sendTo));
                                                    break;
                                                case Data.Email.EmailToType.CC:
                                                    emailMessage.Cc.Add(new MimeKit.MailboxAddress(sendTo, sendTo));
                                                    break;
                                                case Data.Email.EmailToType.BCO:
                                                    emailMessage.Bcc.Add(new MimeKit.MailboxAddress(sendTo, sendTo));
                                                    break;
                                            }
                                        }
                                        emailMessage.Subject = objDTR["Subject"].ToString();

                                        // XOR is true when exactly one of the two bodies is
                                        // present, so BodyBuilder makes a single-part body of that
                                        // kind.
                                        if (((objDTR["BodyHtml"] == DBNull.Value) ^ (objDTR["BodyPlainText"] == DBNull.Value)))
                                        {
                                            var bodyBuilder = new MimeKit.BodyBuilder();
                                            if (objDTR["BodyHtml"] != DBNull.Value)
                                                bodyBuilder.HtmlBody = objDTR["BodyHtml"].ToString();
                                            else
                                                bodyBuilder.TextBody = objDTR["BodyPlainText"].ToString();

                                            emailMessage.Body = bodyBuilder.ToMessageBody();
                                            client.Send(emailMessage);
                                        }
                                        else if (objDTR["BodyHtml"] != DBNull.Value && objDTR["BodyPlainText"] != DBNull.Value)
                                        {
                                            // With both bodies present, a multipart/alternative
                                            // holds plain text first and HTML second, so clients
                                            // prefer the HTML part when they can render it, and
                                            // that part is wrapped in multipart/mixed.
                                            MimeKit.BodyBuilder bodyBuilder = new MimeKit.BodyBuilder();

                                            var plainTextPart = new MimeKit.TextPart("plain")
                                            {
                                                Text = objDTR["BodyPlainText"].ToString()
                                            };

                                            var htmlBodyPart = new MimeKit.TextPart("html")
                                            {
                                                Text = objDTR["BodyHtml"].ToString()
                                            };

                                            MimeKit.MultipartAlternative alternative = new MimeKit.MultipartAlternative();
                                            alternative.Add(plainTextPart);
                                            alternative.Add(htmlBodyPart);

                                            var finalBody = new MimeKit.Multipart("mixed");

                                            finalBody.Add(alternative);

                                            emailMessage.Body = finalBody;

                                            client.Send(emailMessage);
                                        }
                                        else
                                        {
                                            // Neither body present: nothing is sent and the
                                            // message is recorded as Cancel.
                                            msg = "Email con Body vacío";
                                            sendingResult = Data.Email.SentStatusType.Cancel;
                                        }
                                    }
                                    // Reached only when no exception was thrown, recording OK
                                    // after a send or Cancel with its reason.
                                    Data.Email.SaveSent((int)objDTR["EmailId"], sendingResult, msg);
                                }
                                catch (Exception exEmail)
                                {
                                    // The error text adds the inner exception's message on a new
                                    // line when there is one.
                                    string error = exEmail.Message;
                                    if (exEmail.InnerException != null)
                                        error += "\r\n" + exEmail.InnerException.Message;

                                    // A message already marked Cancel keeps that status with its
                                    // own reason plus the stack trace; any other failure, such as
                                    // a connection or send error, is stored as Error with the
                                    // exception text.
                                    if (sendingResult == Data.Email.SentStatusType.Cancel)
                                    {
                                        Data.Email.SaveSent((int)objDTR["EmailId"], Data.Email.SentStatusType.Cancel, String.Format("{0} {1}", msg, exEmail.StackTrace));
                                    }
                                    else
                                    {
                                        Data.Email.SaveSent((int)objDTR["EmailId"], Data.Email.SentStatusType.Error, String.Format("{0} {1}", error, exEmail.StackTrace));
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }
    }
}
