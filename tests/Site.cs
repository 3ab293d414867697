/*
 * Supplies the helpers that every test uses against the running site and its PostgreSQL database.
 * Browser wraps one HttpClient with its own cookie jar, so each instance is a separate session.
 * Every request goes through Keep, which stores the last response and its body for PostBack and
 * for status checks. SignedIn, NewCompanyUser, Register, Sheet and Unique build on it to sign in,
 * add users, register, read exports and make names that do not collide between runs. Db.Scalar
 * runs one parameterized query on a new connection, and tests run one at a time because they share
 * the site and count rows across tables.
 */
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaTix.Tests
{
    /// <summary>
    /// A visitor of the site that run.sh started: it keeps its cookies and posts Web Forms back
    /// as a browser does.
    /// </summary>
    public class Browser
    {
        public const string Admin = "admin@belsatix.example";
        public const string AdminPassword = "Admin1234";

        /// <summary>
        /// The container keeps the cookies set at sign-in, so later calls through the same instance
        /// are signed in, while a new Browser starts anonymous.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri("http://127.0.0.1:8080")
        };

        /// <summary>
        /// Both are overwritten by each request, so read them before making the next call.
        /// </summary>
        public HttpResponseMessage Response { get; private set; }
        public string Page { get; private set; }

        public async Task<string> Get(string path) => await Keep(client.GetAsync(path));

        public async Task<string> Post(string path, params (string, string)[] fields) =>
            await Keep(client.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))));

        /// <summary>
        /// The body is serialized as JSON, so a null body is sent as the literal null, which is
        /// what the DELETE calls do.
        /// </summary>
        public async Task<string> Send(HttpMethod method, string path, object body) =>
            await Keep(client.SendAsync(new HttpRequestMessage(method, path) { Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") }));

        /// <summary>
        /// The site answers the role id or -1; int.Parse throws if it answers anything else, such
        /// as an error page.
        /// </summary>
        public async Task<int> SignIn(string username, string password) => int.Parse(await Post("/api/user/auth", ("Username", username), ("Password", password)));

        /// <summary>Posts the current page's form back with its hidden fields and the given ones.</summary>
        public async Task<string> PostBack(params (string, string)[] fields)
        {
            // Only hidden inputs written with name, id and value in that order are collected, and
            // they are HTML-decoded so they go back as the page held them; a duplicate name makes
            // ToDictionary throw.
            Dictionary<string, string> form = Regex.Matches(Page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => WebUtility.HtmlDecode(m.Groups[1].Value), m => WebUtility.HtmlDecode(m.Groups[2].Value));
            // A given field replaces a hidden field of the same name or is added to the form.
            foreach ((string name, string value) in fields)
                form[name] = value;
            // The action is resolved against the last request's URI, so a relative action works,
            // and PostBack must follow a Get of that page.
            string action = WebUtility.HtmlDecode(Regex.Match(Page, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value);
            return await Keep(client.PostAsync(new Uri(Response.RequestMessage.RequestUri, action), new FormUrlEncodedContent(form)));
        }

        /// <summary>
        /// Awaits the request and keeps both the response and its body; the body is also what Get,
        /// Post, Send and PostBack return.
        /// </summary>
        private async Task<string> Keep(Task<HttpResponseMessage> response)
        {
            Response = await response;
            return Page = await Response.Content.ReadAsStringAsync();
        }

        public static async Task<Browser> SignedIn(string username, string password)
        {
            Browser browser = new Browser();
            // -1 is the answer for a failed sign-in; any other value is a role id.
            Assert.NotEqual(-1, await browser.SignIn(username, password));
            return browser;
        }

        /// <summary>Adds a company user with its password through the API; returns its id.</summary>
        public async Task<int> AddCompanyUser(string username, int companyId, string password)
        {
            // The API answers "0" on success and does not return the new id, so the id is read
            // from the user table by username.
            Assert.Equal("0", await Send(HttpMethod.Post, "/api/user/0", new { Username = username, CompanyId = companyId, Password = password }));
            return Db.Scalar<int>("SELECT UserId FROM \"user\" WHERE Username = @p0", username);
        }

        /// <summary>A new company user with the password "Clave1", added by an administrator, whose browser comes back too.</summary>
        public static async Task<(Browser admin, int id, string username)> NewCompanyUser(int companyId, string domain)
        {
            Browser admin = await SignedIn(Admin, AdminPassword);
            string username = Unique("u") + "@" + domain;
            return (admin, await admin.AddCompanyUser(username, companyId, "Clave1"), username);
        }

        public static async Task<int> Register(string name, string companies)
        {
            // Channel 1 and province 2 are fixed, and the contact is the name plus @example.com,
            // which the export tests expect to get back.
            string answer = await new Browser().Post("/api/register", ("name", name), ("channelId", "1"), ("contact", name + "@example.com"),
                ("companies", companies), ("provinceId", "2"), ("city", "Rosario"));
            // Returns the Id field of the JSON answer; a negative Id is an error code such as -3.
            return (int)JObject.Parse(answer)["Id"];
        }

        /// <summary>The rows of an xlsx workbook's first sheet, as text.</summary>
        public static List<string[]> Sheet(byte[] xlsx)
        {
            // The workbook is a zip archive, and the first worksheet is taken from its fixed part
            // path.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(xlsx)))
            using (StreamReader reader = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
                return Regex.Matches(reader.ReadToEnd(), "<x:row.*?</x:row>").Cast<Match>()
                    .Select(row => Regex.Matches(row.Value, "<x:v>(.*?)</x:v>").Cast<Match>().Select(v => WebUtility.HtmlDecode(v.Groups[1].Value)).ToArray())
                    .ToList();
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the first eight follow the name,
        /// so "Eva " becomes, for example, "Eva 3f2a9c1b".
        /// </summary>
        public static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    public static class Db
    {
        public static T Scalar<T>(string sql, params object[] values)
        {
            // Uses the connection string named BelsaTix from the test project's configuration,
            // opening a new connection on each call.
            using (NpgsqlConnection connection = new NpgsqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["BelsaTix"].ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T));
            }
        }
    }
}
