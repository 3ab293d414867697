/*
 * Exercises the user API through Browser sessions: sign-in answers, adding, updating, deleting and
 * listing users, password changes and recovery, and the role checks on admin calls. Most tests
 * start from NewCompanyUser, which signs in the seeded admin and adds a company user with the
 * password Clave1. They then sign in separately as that user or call anonymously. Results are read
 * back through the API, through new sign-ins or from the user table, and the last test calls the
 * role provider directly.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Security;
using Xunit;

namespace BelsaTix.Tests
{
    public class UserApiTests
    {
        [Fact]
        public async Task AuthAnswersTheRoleIdOrMinus1()
        {
            (_, _, string username) = await Browser.NewCompanyUser(2, "beta.example");
            // The answers are role ids: 0 for the admin and 1 for a company user, with -1 for a
            // wrong password.
            Assert.Equal(0, await new Browser().SignIn(Browser.Admin, Browser.AdminPassword));
            // The upper-cased username still signs in, so the username lookup ignores case.
            Assert.Equal(1, await new Browser().SignIn(username.ToUpper(), "Clave1"));
            Assert.Equal(-1, await new Browser().SignIn(Browser.Admin, "wrong"));
        }

        [Fact]
        public async Task AddingTheSameUsernameTwiceAnswersANegativeNumber()
        {
            (Browser admin, _, string username) = await Browser.NewCompanyUser(2, "beta.example");
            // The same name in upper case counts as a duplicate; no password is sent, and any
            // negative answer counts as a refusal.
            Assert.True(int.Parse(await admin.Send(HttpMethod.Post, "/api/user/0", new { Username = username.ToUpper(), CompanyId = 1 })) < 0);
        }

        [Fact]
        public async Task PutUpdatesTheSignedInUsersOwnProfile()
        {
            (Browser admin, int id, string username) = await Browser.NewCompanyUser(2, "beta.example");
            // The body is the bare JSON number 0, which is the new role id.
            await admin.Send(HttpMethod.Post, $"/api/user/{id}/role", 0);
            Browser self = await Browser.SignedIn(username, "Clave1");
            string renamed = "r" + username;

            // A PUT with no id in the path changes the signed-in caller's own record.
            Assert.Equal("0", await self.Send(HttpMethod.Put, "/api/user", new { Username = renamed }));
            Assert.Equal(renamed, Db.Scalar<string>("SELECT Username FROM \"user\" WHERE UserId = @p0", id));
            // The roles call is for admins only, so an OK answer shows that the renamed session
            // still carries role 0.
            await self.Get("/api/user/roles");
            Assert.Equal(HttpStatusCode.OK, self.Response.StatusCode);
        }

        [Fact]
        public async Task PutWithAnIdUpdatesTheUserAndKeepsWhatIsLeftOut()
        {
            (Browser admin, int id, string username) = await Browser.NewCompanyUser(2, "beta.example");

            // Sending only the Username keeps the password and the role, as the next sign-in with
            // Clave1 answering 1 shows.
            Assert.Equal("0", await admin.Send(HttpMethod.Put, "/api/user/" + id, new { Username = "r" + username }));
            Assert.Equal(1, await new Browser().SignIn("r" + username, "Clave1"));
            // The role and the password change together, and the username set before is kept.
            Assert.Equal("0", await admin.Send(HttpMethod.Put, "/api/user/" + id, new { UserRoleId = 0, Password = "Nueva1" }));
            Assert.Equal(0, await new Browser().SignIn("r" + username, "Nueva1"));
            // Avatar is a data URL; the query below finds the row only if its payload was stored
            // as decoded bytes with the MIME type taken from the URL's prefix.
            Assert.Equal("0", await admin.Send(HttpMethod.Put, "/api/user/" + id, new { Avatar = "data:image/png;base64,AQID" }));
            Assert.Equal("image/png", Db.Scalar<string>("SELECT AvatarMimeType FROM \"user\" WHERE UserId = @p0 AND Avatar = '\\x010203'", id));
        }

        [Fact]
        public async Task PasswordChangesTheCallersOwnPassword()
        {
            (_, _, string username) = await Browser.NewCompanyUser(2, "beta.example");
            Browser user = await Browser.SignedIn(username, "Clave1");

            // The answers are JSON booleans, and a wrong current password is refused and leaves
            // the old one in place.
            Assert.Equal("false", await user.Send(HttpMethod.Post, "/api/user/password", new { Current = "wrong", New = "Otra1" }));
            Assert.Equal("true", await user.Send(HttpMethod.Post, "/api/user/password", new { Current = "Clave1", New = "Otra1" }));
            Assert.Equal(1, await new Browser().SignIn(username, "Otra1"));
        }

        [Fact]
        public async Task RecoverPasswordSetsThePasswordWithTheCodeAndSignsIn()
        {
            (_, _, string username) = await Browser.NewCompanyUser(2, "beta.example");
            // Called in process: it creates a recovery code and hands it back through the out
            // parameter.
            Assert.True(Data.User.RecoverPassword(username, out Guid code));
            Browser user = new Browser();

            // A random code that was never issued is refused.
            Assert.Equal("false", await user.Send(HttpMethod.Post, "/api/user/recoverpassword", new { Username = username, Code = Guid.NewGuid().ToString(), New = "Otra1" }));
            Assert.Equal("true", await user.Send(HttpMethod.Post, "/api/user/recoverpassword", new { Username = username, Code = code.ToString(), New = "Otra1" }));
            // The company export needs a company session, so an OK answer shows that recovery also
            // signed this browser in.
            await user.Get("/api/register/downloadExcel");
            Assert.Equal(HttpStatusCode.OK, user.Response.StatusCode);
        }

        [Fact]
        public async Task DeleteRemovesTheUserFromTheLists()
        {
            (Browser admin, int id, string username) = await Browser.NewCompanyUser(2, "beta.example");

            // Delete answers "1", after which the user appears in neither the role list nor the
            // paged list.
            Assert.Equal("1", await admin.Send(HttpMethod.Delete, "/api/user/" + id, null));
            // fill takes a role id, and 1 lists the company users.
            Assert.DoesNotContain(username, await admin.Get("/api/user/fill/1"));
            Assert.DoesNotContain(username, await admin.Get("/api/user/list?draw=1&start=0&length=1000"));
        }

        [Fact]
        public async Task ListAnswersTheDataTablesPageAndItsFilter()
        {
            (Browser admin, _, string username) = await Browser.NewCompanyUser(2, "beta.example");
            // Counted before the call; since tests run one at a time, no other test adds users in
            // between.
            int total = Db.Scalar<int>("SELECT COUNT(*) FROM \"user\"");

            // The draw value is echoed back, recordsTotal counts all users and recordsFiltered
            // counts those matching a search that ignores case. The username goes into the query
            // unescaped, which works for its letters, digits, @ and dots.
            JObject found = JObject.Parse(await admin.Get($"/api/user/list?draw=3&start=0&length=10&order[0][column]=1&order[0][dir]=desc&search[value]={username.ToUpper()}"));
            Assert.Equal(3, (int)found["draw"]);
            Assert.Equal(total, (int)found["recordsTotal"]);
            Assert.Equal(1, (int)found["recordsFiltered"]);
            // The data rows carry the company name joined from the user's company.
            Assert.Equal("Beta Seguros", (string)found["data"][0]["CompanyName"]);

            JObject none = JObject.Parse(await admin.Get("/api/user/list?draw=1&start=0&length=10&search[value]=nadie-coincide"));
            Assert.Equal(0, (int)none["recordsFiltered"]);
            Assert.Empty(none["data"]);
        }

        [Fact]
        public async Task ProfileRoleFillAndRolesAnswerTheAdmin()
        {
            (Browser admin, int id, string username) = await Browser.NewCompanyUser(2, "beta.example");

            await admin.Send(HttpMethod.Post, $"/api/user/{id}/role", 0);
            JObject profile = JObject.Parse(await admin.Get($"/api/user/{id}/profile"));
            Assert.Equal(username, (string)profile["user"][0]["Username"]);
            Assert.Equal(0, (int)profile["user"][0]["UserRoleId"]);
            // After the change to role 0, the user is listed under role 0.
            Assert.Contains(username, await admin.Get("/api/user/fill/0"));
            // The JSON is compared exactly, so the role order and the property names are fixed.
            Assert.Equal("[{\"UserRoleId\":0,\"Name\":\"Admin\"},{\"UserRoleId\":1,\"Name\":\"Aseguradora\"}]", await admin.Get("/api/user/roles"));
        }

        [Fact]
        public async Task AdminCallsAreRefusedToACompanyUserAndToAnonymousCallers()
        {
            (_, int id, string username) = await Browser.NewCompanyUser(2, "beta.example");
            // The same three admin calls are tried by a signed-in company user and by an anonymous
            // browser.
            foreach (Browser caller in new[] { await Browser.SignedIn(username, "Clave1"), new Browser() })
            {
                await caller.Get("/api/user/roles");
                Assert.Equal(HttpStatusCode.Unauthorized, caller.Response.StatusCode);
                await caller.Send(HttpMethod.Delete, "/api/user/" + id, null);
                Assert.Equal(HttpStatusCode.Unauthorized, caller.Response.StatusCode);
                await caller.Send(HttpMethod.Post, "/api/user/0", new { Username = "r" + username, CompanyId = 2 });
                Assert.Equal(HttpStatusCode.Unauthorized, caller.Response.StatusCode);
            }
            // The user can still sign in, so the refused delete removed nothing.
            Assert.Equal(1, await new Browser().SignIn(username, "Clave1"));
        }

        [Fact]
        public void RoleProviderAnswersThroughTheRoleData()
        {
            // Built directly in the test process, and it answers with the same role names the
            // roles API lists.
            RoleProvider roles = new Security.UserRoleProvider();
            Assert.True(roles.RoleExists("Aseguradora"));
            Assert.False(roles.RoleExists("Nadie"));
            Assert.Contains(Browser.Admin, roles.GetUsersInRole("Admin"));
            Assert.DoesNotContain(Browser.Admin, roles.GetUsersInRole("Aseguradora"));
        }
    }
}
