/*
 * Drives the admin pages end to end over HTTP with Browser sessions. The tests cover sign-in, the
 * redirects that send anonymous and non-admin users to /Admin/login, sign-out, the user list's
 * add, edit, cancel, send-password and delete buttons, changing the password, and the recovery
 * link that sets a new one. Web Forms postbacks are sent as field name and value pairs, with the
 * names built from P, and RowButton reads a row's button name from the page. Some checks run SQL
 * counts on the Email, EmailTo and user tables to confirm what the pages stored.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace BelsaTix.Tests
{
    public class AdminPagesTests
    {
        /// <summary>
        /// Prefix of the control names inside ContentPlaceHolder1; for example, P +
        /// "txtNewUsername" gives ctl00$ContentPlaceHolder1$txtNewUsername, the name that the
        /// posted form carries.
        /// </summary>
        private const string P = "ctl00$ContentPlaceHolder1$";

        /// <summary>
        /// The path of the request behind the last response, so a GET that ended on the login page
        /// reads /Admin/login.
        /// </summary>
        private static string Path(Browser browser) => browser.Response.RequestMessage.RequestUri.AbsolutePath;

        /// <summary>The name of a repeater row's button, found by the username in its row.</summary>
        private static string RowButton(string page, string username, string command) =>
            Regex.Match(page, Regex.Escape(username) + "</td>.*?name=\"([^\"]+)\" value=\"" + command + "\"", RegexOptions.Singleline).Groups[1].Value;

        [Fact]
        public async Task LoginPageHoldsBothPanelsAndAnonymousVisitorsAreSentThere()
        {
            Browser visitor = new Browser();
            string page = await visitor.Get("/Admin/login");
            Assert.Contains("'/api/user/auth'", page);
            // Either the recover button's id or an onclick pointing at RecoverPassword.aspx
            // satisfies this check.
            Assert.Matches("id=\"cmdrecover\"[^>]*|onclick=\"[^\"]*RecoverPassword.aspx", page);

            // Both the routed /Admin and a plain .aspx file under Admin must send an anonymous
            // visitor to the login page.
            await visitor.Get("/Admin");
            Assert.Equal("/Admin/login", Path(visitor));
            await visitor.Get("/Admin/Users.aspx");
            Assert.Equal("/Admin/login", Path(visitor));
        }

        [Fact]
        public async Task HomeGreetsTheAdminWithTheMenuAndSignsOutOtherUsers()
        {
            Browser admin = await Browser.SignedIn(Browser.Admin, Browser.AdminPassword);
            string page = await admin.Get("/Admin");
            Assert.Contains("Bienvenido " + Browser.Admin, page);
            Assert.Contains("href=\"/Admin/Users.aspx\"", page);
            Assert.Contains("href=\"/api/register/downloadAdminExcel\"", page);

            (_, int id, string username) = await Browser.NewCompanyUser(1, "alfa.example");
            // Two sessions of the same user are opened before the delete, so the second one can
            // show, after the delete, that an already signed-in user is turned away.
            Browser company = await Browser.SignedIn(username, "Clave1"), deleted = await Browser.SignedIn(username, "Clave1");
            await company.Get("/Admin");
            Assert.Equal("/Admin/login", Path(company));
            await company.Get("/api/register/downloadExcel");
            // This session gets 401 Unauthorized from the download API.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, company.Response.StatusCode);

            // The delete goes through the user API with no body; LoginInfo reads the user from the
            // database on each request, so the deleted user's existing session is checked next.
            await admin.Send(HttpMethod.Delete, "/api/user/" + id, null);
            await deleted.Get("/Admin");
            Assert.Equal("/Admin/login", Path(deleted));
        }

        [Fact]
        public async Task ExitSignsOut()
        {
            Browser admin = await Browser.SignedIn(Browser.Admin, Browser.AdminPassword);
            await admin.Get("/Admin");
            // The master page's exit button is posted by its name and caption, as a browser would
            // send it.
            await admin.PostBack(("ctl00$btnExit", "Salir"));
            await admin.Get("/Admin");
            Assert.Equal("/Admin/login", Path(admin));
        }

        [Fact]
        public async Task UsersPageAddsEditsCancelsSendsAndDeletes()
        {
            Browser admin = await Browser.SignedIn(Browser.Admin, Browser.AdminPassword);
            // Company 3 appears as Gamma Seguros in the list below; renamed is the same address
            // with an r in front.
            string username = Browser.Unique("n") + "@gamma.example", renamed = "r" + username;
            Assert.Contains("<td>usuario@alfa.example</td>", await admin.Get("/Admin/Users.aspx"));

            await admin.PostBack((P + "ddlNewCompany", "3"), (P + "txtNewUsername", username), (P + "cmdAdd", "Agregar"));
            // Removing \r lets the expected two cells, with their newline and indentation, match
            // whatever line endings the page uses.
            Assert.Contains("<td>Gamma Seguros</td>\n                    <td>" + username + "</td>", admin.Page.Replace("\r", ""));
            // The same address in upper case must be refused, so the duplicate check ignores case.
            await admin.PostBack((P + "ddlNewCompany", "3"), (P + "txtNewUsername", username.ToUpper()), (P + "cmdAdd", "Agregar"));
            Assert.Contains("El usuario ya existe.", admin.Page);

            // Every postback also sends ddlNewCompany, as the form would; the row's Editar button
            // switches the form to edit mode, shown by cmdCancel.
            await admin.PostBack((P + "ddlNewCompany", "1"), (RowButton(admin.Page, username, "Editar"), "Editar"));
            Assert.Contains(P + "cmdCancel", admin.Page);
            await admin.PostBack((P + "ddlNewCompany", "3"), (P + "cmdCancel", "Cancelar"));
            Assert.DoesNotContain(P + "cmdCancel", admin.Page);
            await admin.PostBack((P + "ddlNewCompany", "1"), (RowButton(admin.Page, username, "Editar"), "Editar"));
            await admin.PostBack((P + "ddlNewCompany", "3"), (P + "txtNewUsername", renamed), (P + "cmdUpdate", "Actualizar"));
            Assert.Contains("<td>" + renamed + "</td>", admin.Page);
            Assert.DoesNotContain(P + "cmdUpdate", admin.Page);

            await admin.PostBack((P + "ddlNewCompany", "1"), (RowButton(admin.Page, renamed, "Enviar contraseña"), "Enviar contraseña"));
            Assert.Contains("Se envio un mail a su casilla de correo.", admin.Page);
            // Exactly one queued mail from template 2 to the renamed address must carry the
            // NuevaContrasenia link in its HTML body.
            Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM Email E JOIN EmailTo T ON T.EmailId = E.EmailId WHERE E.TemplateId = 2 AND T.Email = @p0 AND E.BodyHtml LIKE '%/Admin/NuevaContrasenia/%'", renamed));

            await admin.PostBack((P + "ddlNewCompany", "1"), (RowButton(admin.Page, renamed, "Eliminar"), "Eliminar"));
            Assert.DoesNotContain(renamed, admin.Page);
            // user is quoted because USER is a reserved word in SQL.
            Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM \"user\" WHERE Username = @p0", renamed));
        }

        [Fact]
        public async Task ChangePasswordChecksTheCurrentOne()
        {
            (Browser admin, int id, string username) = await Browser.NewCompanyUser(1, "alfa.example");
            // The admin session posts role 0 for the new user before that user signs in and opens
            // the change-password page.
            await admin.Send(HttpMethod.Post, $"/api/user/{id}/role", 0);
            Browser user = await Browser.SignedIn(username, "Clave1");
            await user.Get("/Admin/ChangePassword.aspx");

            // A wrong current password must leave the password as it was; the right one then
            // changes it to Nueva1.
            await user.PostBack((P + "CurrentPassword", "mala"), (P + "NewPassword", "Nueva1"), (P + "ConfirmNewPassword", "Nueva1"), (P + "ChangePasswordPushButton", "Cambiar contraseña"));
            Assert.Contains("La contraseña actual es incorrecta.", user.Page);
            await user.PostBack((P + "CurrentPassword", "Clave1"), (P + "NewPassword", "Nueva1"), (P + "ConfirmNewPassword", "Nueva1"), (P + "ChangePasswordPushButton", "Cambiar contraseña"));
            Assert.Contains("La contraseña se cambio exitosamente.", user.Page);
            Assert.Equal(0, await new Browser().SignIn(username, "Nueva1"));
        }

        [Fact]
        public async Task RecoveredLinkSetsThePassword()
        {
            (_, _, string username) = await Browser.NewCompanyUser(1, "alfa.example");
            Browser visitor = new Browser();
            await visitor.Get("/Admin/RecoverPassword.aspx");
            await visitor.PostBack((P + "txtUserEmail", username), (P + "RecoverPasswordPushButton", "Recuperar contraseña"));
            Assert.Contains("Se envio un mail a su casilla de correo.", visitor.Page);
            string body = Db.Scalar<string>("SELECT E.BodyHtml FROM Email E JOIN EmailTo T ON T.EmailId = E.EmailId WHERE E.TemplateId = 2 AND T.Email = @p0", username);
            // The link is absolute, with http, and ends in a 36-character GUID of hex digits and
            // hyphens after /Admin/NuevaContrasenia/.
            string link = Regex.Match(body, "http://[^\"]+/Admin/NuevaContrasenia/[0-9a-f-]{36}").Value;

            // Opening the link greets the user by username, which shows that the GUID was matched
            // to that user.
            Assert.Contains($"Hola {username}, establece o cambia tu contraseña.", await visitor.Get(link));
            await visitor.PostBack((P + "NewPassword", "Nueva1"), (P + "ConfirmNewPassword", "Nueva1"), (P + "SetPasswordPushButton", "Establecer contraseña"));
            Assert.Contains("La contraseña se establecio exitosamente.", visitor.Page);
            Assert.Matches("id=\"ctl00_ContentPlaceHolder1_lnkToLogin\"[^>]*/Admin/login", visitor.Page);
            Assert.Equal(1, await new Browser().SignIn(username, "Nueva1"));
        }

        [Fact]
        public async Task RecoveryAnswersAnUnknownAddressAndAWrongLink()
        {
            Browser visitor = new Browser();
            await visitor.Get("/Admin/RecoverPassword.aspx");
            await visitor.PostBack((P + "txtUserEmail", "nadie@ninguna.example"), (P + "RecoverPasswordPushButton", "Recuperar contraseña"));
            Assert.Contains("El email no existe o es incorrecto.", visitor.Page);

            // A well-formed GUID that matches no request gives the wrong-link message, while a
            // segment that is not a GUID ends at the site root.
            Assert.Contains("El link de recuperación de contraseña es incorrecto.", await visitor.Get("/Admin/NuevaContrasenia/" + Guid.NewGuid()));
            await visitor.Get("/Admin/NuevaContrasenia/no-es-un-guid");
            Assert.Equal("/", Path(visitor));
        }
    }
}
