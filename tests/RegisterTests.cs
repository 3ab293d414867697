/*
 * Drives the public registration API and the two Excel exports over HTTP against the site and its
 * database. Browser.Register creates registrations with unique names, and Db.Scalar compares the
 * answers with the table contents. A registration stores a Register row, a Register_Company row
 * for each chosen company and a template-1 Email for each company, while a missing required field
 * answers Id -3 and stores nothing. The admin export lists every registration and the company
 * export only those linked to the signed-in user's company; anonymous callers and the wrong role
 * get 401.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace BelsaTix.Tests
{
    public class RegisterTests
    {
        [Fact]
        public async Task TotalPriceSumsTheChosenCompaniesPrices()
        {
            // The company codes are comma-separated in the path, and the answer is plain text with
            // two decimals; the expected figure rests on the seeded prices.
            Assert.Equal("3800.50", await new Browser().Get("/api/company/totalprice/ALFA,BETA"));
        }

        [Fact]
        public async Task RegisterSavesTheRegistrationItsCompaniesAndOneMailForEach()
        {
            string name = Browser.Unique("Ana ");
            int id = await Browser.Register(name, "ALFA,BETA");

            Assert.True(id > 0);
            Assert.Equal(name, Db.Scalar<string>("SELECT Name FROM Register WHERE RegisterId = @p0", id));
            // There is one link row for each code in the comma list, so two codes give two rows.
            Assert.Equal(2, Db.Scalar<int>("SELECT COUNT(*) FROM Register_Company WHERE RegisterId = @p0", id));
            // The subject must end with the name, because the LIKE pattern has only a leading
            // wildcard, and no "{{" may survive in the body, which shows every placeholder was
            // replaced.
            Assert.Equal(2, Db.Scalar<int>("SELECT COUNT(*) FROM Email WHERE RegisterId = @p0 AND TemplateId = 1 AND Subject LIKE '%' || @p1 AND BodyHtml NOT LIKE '%{{%'", id, name));
            // Ordering by EmailToTypeId makes the joined list deterministic; for this company the
            // To address comes before its copy address.
            Assert.Equal("beta@seguros.example,beta.copia@seguros.example", Db.Scalar<string>(
                "SELECT string_agg(T.Email, ',' ORDER BY T.EmailToTypeId) FROM EmailTo T JOIN Email E ON E.EmailId = T.EmailId WHERE E.RegisterId = @p0 AND E.BodyHtml LIKE '%Beta Seguros%'", id));
        }

        [Fact]
        public async Task RegisterWithAnEmptyFieldAnswersMinus3AndSavesNothing()
        {
            int before = Db.Scalar<int>("SELECT COUNT(*) FROM Register");
            Browser visitor = new Browser();

            // Each post leaves one required value empty (the name, the channel, then the
            // province), and every one of them answers -3.
            Assert.Equal("{\"Id\":-3}", await visitor.Post("/api/register", ("name", ""), ("channelId", "1"), ("contact", "x@example.com"), ("companies", "ALFA"), ("provinceId", "1"), ("city", "X")));
            Assert.Equal("{\"Id\":-3}", await visitor.Post("/api/register", ("name", "Ana"), ("channelId", ""), ("contact", "x@example.com"), ("companies", "ALFA"), ("provinceId", "1"), ("city", "X")));
            Assert.Equal("{\"Id\":-3}", await visitor.Post("/api/register", ("name", "Ana"), ("channelId", "1"), ("contact", "x@example.com"), ("companies", "ALFA"), ("provinceId", ""), ("city", "X")));
            // Fields left out of the form entirely, here the name and the city, are refused the
            // same way.
            Assert.Equal("{\"Id\":-3}", await visitor.Post("/api/register", ("channelId", "1"), ("contact", "x@example.com"), ("companies", "ALFA"), ("provinceId", "1")));
            Assert.Equal(before, Db.Scalar<int>("SELECT COUNT(*) FROM Register"));
        }

        [Fact]
        public async Task AdminExportHoldsEveryRegistrationUnderTheQueryHeaders()
        {
            string first = Browser.Unique("Luis "), second = Browser.Unique("Eva ");
            await Browser.Register(first, "ALFA");
            await Browser.Register(second, "GAMMA,BETA");
            Browser admin = await Browser.SignedIn(Browser.Admin, Browser.AdminPassword);

            await admin.Get("/api/register/downloadAdminExcel");
            // Sheet reads the first worksheet's cell values row by row, with the header row first.
            var rows = Browser.Sheet(await admin.Response.Content.ReadAsByteArrayAsync());

            Assert.Equal(new[] { "Nombre", "Provincia", "Localidad", "Canal de comuncación", "Seguros solicitados", "Email/Teléfono", "IP de Registro", "Fecha de alta" }, rows[0]);
            // There is one row per registration plus the header, so the registration count is the
            // row count minus one.
            Assert.Equal(Db.Scalar<int>("SELECT COUNT(*) FROM Register"), rows.Count - 1);
            string[] row = rows.Single(r => r[0] == second);
            // Registered as GAMMA,BETA but listed with BETA's company first, so the export does
            // not keep the request's order; column 6, the registration IP, is not compared.
            Assert.Equal(new[] { second, "Córdoba", "Rosario", "Web", "Beta Seguros (Automotor), Gamma Seguros (Vida)", second + "@example.com" }, row.Take(6));
            // Only the shape of the date is checked: two digits, two digits, four digits, then a
            // time.
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d$", row[7]);
            Assert.Contains(rows, r => r[0] == first);
        }

        [Fact]
        public async Task CompanyExportHoldsOnlyThatCompanysRegistrations()
        {
            string alfa = Browser.Unique("Alfa "), gamma = Browser.Unique("Gamma ");
            await Browser.Register(alfa, "ALFA");
            await Browser.Register(gamma, "GAMMA");
            (_, _, string username) = await Browser.NewCompanyUser(1, "alfa.example");
            Browser company = new Browser();
            // Auth answers the role id, and 1 is the company role.
            Assert.Equal(1, await company.SignIn(username, "Clave1"));

            await company.Get("/api/register/downloadExcel");
            var rows = Browser.Sheet(await company.Response.Content.ReadAsByteArrayAsync());

            // The company export has the contact column at index 4, one place earlier than in the
            // admin export.
            Assert.Equal("Email/Teléfono", rows[0][4]);
            Assert.Contains(rows, r => r[0] == alfa);
            Assert.DoesNotContain(rows, r => r[0] == gamma);
            // The row count must match company 1's link rows, one per registration that chose it.
            Assert.Equal(Db.Scalar<int>("SELECT COUNT(*) FROM Register_Company WHERE CompanyId = 1"), rows.Count - 1);
        }

        [Fact]
        public async Task ExportsAreRefusedToAnonymousCallersAndToTheOtherRole()
        {
            Browser anonymous = new Browser();
            await anonymous.Get("/api/register/downloadAdminExcel");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Response.StatusCode);
            await anonymous.Get("/api/register/downloadExcel");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Response.StatusCode);

            Browser admin = await Browser.SignedIn(Browser.Admin, Browser.AdminPassword);
            await admin.Get("/api/register/downloadExcel");
            // A signed-in admin is still refused the company export, so the check is on the role
            // and not only on being signed in.
            Assert.Equal(HttpStatusCode.Unauthorized, admin.Response.StatusCode);
        }

        [Fact]
        public void PublicCallsAnswerTheChannelsAndAnIPv4Address()
        {
            // Called in process with no HTTP; the channel names come back from a DataTable in seed
            // order.
            Assert.Equal(new[] { "Web", "Teléfono", "Redes sociales" }, Data.Register.GetChannels().Rows.Cast<System.Data.DataRow>().Select(r => (string)r["Name"]));
            // Called statically, and the answer must be a dotted IPv4 quad, not an IPv6 address.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", Controllers.RegisterController.GetLocalIPAddress());
        }
    }
}
