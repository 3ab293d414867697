/*
 * Checks the mail queue from end to end. The first test registers someone and asks for a password
 * recovery, and both actions queue Email rows. It then requests EmailSent.aspx to run the sender
 * and reads what the local mail-catching server received through its JSON API; a second request
 * must send nothing new. The second test saves two template-2 messages directly with Email.Save,
 * one of them with no recipients, runs Class.EmailSent.Execute in process and checks the status
 * and message stored for each.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using Email = BelsaTix.Data.Email;

namespace BelsaTix.Tests
{
    public class MailTests
    {
        /// <summary>
        /// Returns every message the mail server holds so far, not just this test's, which is why
        /// the lookups below filter by the unique subject.
        /// </summary>
        private static async Task<JArray> Delivered() => JArray.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:1080/api/email"));

        [Fact]
        public async Task SenderDeliversEachQueuedMailOnceThroughTheMailServer()
        {
            string name = Browser.Unique("Mario ");
            int id = await Browser.Register(name, "ALFA,BETA");
            Browser visitor = new Browser();
            await visitor.Get("/Admin/RecoverPassword.aspx");
            // The posted names are the recovery form's control names; PostBack adds the hidden
            // fields of the page fetched just before.
            await visitor.PostBack(("ctl00$ContentPlaceHolder1$txtUserEmail", "usuario@beta.example"), ("ctl00$ContentPlaceHolder1$RecoverPasswordPushButton", "Recuperar contraseña"));

            // Requesting the page makes the sender deliver the queue, and its output must not echo
            // the registration subject.
            Assert.DoesNotContain("Nuevo registro: " + name, await visitor.Get("/EmailSent.aspx"));
            JArray mails = await Delivered();

            // Single fails if the mail was delivered twice or not at all, so each company's mail
            // is shown to have gone out exactly once.
            JToken alfa = mails.Single(m => (string)m["subject"] == "Nuevo registro: " + name && (string)m["to"][0]["address"] == "alfa@seguros.example");
            Assert.Contains("Alfa Seguros", (string)alfa["html"]);
            Assert.Empty(alfa["cc"] ?? new JArray());
            JToken beta = mails.Single(m => (string)m["subject"] == "Nuevo registro: " + name && (string)m["to"][0]["address"] == "beta@seguros.example");
            Assert.Equal("beta.copia@seguros.example", (string)beta["cc"][0]["address"]);
            Assert.Contains(mails, m => (string)m["to"][0]["address"] == "usuario@beta.example" && ((string)m["html"]).Contains("/Admin/NuevaContrasenia/"));
            // IS DISTINCT FROM also counts rows whose status is NULL, so no mail of this
            // registration and no template-2 mail may be left in any status other than 1.
            Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM Email WHERE SentStatusTypeId IS DISTINCT FROM 1 AND (RegisterId = @p0 OR TemplateId = 2)", id));

            Assert.DoesNotContain(name, await visitor.Get("/EmailSent.aspx"));
            // A second run finds nothing queued, so the server's message count stays the same.
            Assert.Equal(mails.Count, (await Delivered()).Count);
        }

        [Fact]
        public void SenderCalledWithNoRequestSendsAndCancelsAMessageWithNoRecipients()
        {
            var values = new[] { Tuple.Create("{{BASEURL}}", "http://127.0.0.1:8080"), Tuple.Create("{{RECOVERYLINK}}", "-") };
            // Saved with an empty recipient array; the value pairs replace the template's
            // placeholders.
            int lonely = Email.Save(2, Email.MessageType.Html, null, new Email.InvolvedEmail[0], values, null);
            int sent = Email.Save(2, Email.MessageType.Html, null, new[] { new Email.InvolvedEmail { Email = "alguien@example.com", EmailToType = Email.EmailToType.To } }, values, null);

            Class.EmailSent.Execute();

            Assert.Equal((int)Email.SentStatusType.OK, Db.Scalar<int>("SELECT SentStatusTypeId FROM Email WHERE EmailId = @p0", sent));

            // The message with no recipients is cancelled rather than left queued, and the reason
            // is stored in SentMessage.
            Assert.Equal((int)Email.SentStatusType.Cancel, Db.Scalar<int>("SELECT SentStatusTypeId FROM Email WHERE EmailId = @p0", lonely));
            Assert.StartsWith("No se encontraron recipientes", Db.Scalar<string>("SELECT SentMessage FROM Email WHERE EmailId = @p0", lonely));
        }
    }
}
