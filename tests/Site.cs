/*
 * Plays one browser against the running site. Tests run one at a time because they all share that
 * site and its data. Get and Post both go through Read, which follows each 302 by hand, records
 * the last address asked for in Url and keeps the final body in Page. Post and Hidden read tokens
 * and field values from that Page, so a test must load a form before posting it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AspIdentityWeb1.Tests
{
    // A person's browser on the started site at SITE_URL: it keeps its cookies, follows redirects
    // and posts with the anti-forgery token of the page it is on.
    public class Site
    {
        public const string AdminName = "admin";
        public const string AdminPassword = "ChangeMe!2026";
        public const string UserPassword = "secret1";

        /// <summary>
        /// Redirects are turned off so that Read can see each 302 and record where it led.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler() { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/")
        };

        public string Url { get; private set; }
        public string Page { get; private set; }

        public static Site SignIn(string userName, string password)
        {
            var site = new Site();
            site.Get("/Account/Login");
            site.Post("/Account/Login", "userName", userName, "password", password);
            return site;
        }

        public static Site Admin()
        {
            return SignIn(AdminName, AdminPassword);
        }

        public static string Unique(string prefix)
        {
            // Ten hex digits of a new Guid, as in user3f9a0c71b2, keep names distinct between
            // tests and between runs.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        public string Get(string url)
        {
            return Read(client.GetAsync(url).Result, url);
        }

        public string Post(string url, params string[] fields)
        {
            var values = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("__RequestVerificationToken", Hidden("__RequestVerificationToken")) };
            for (int i = 0; i < fields.Length; i += 2)
            {
                // Fields come as name and value pairs. A repeated name such as RoleNames posts
                // several values, and an odd count throws on the missing value.
                values.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            }
            return Read(client.PostAsync(url, new FormUrlEncodedContent(values)).Result, url);
        }

        public string Hidden(string name)
        {
            // Gives an empty string when the page has no such field, in which case Post sends an
            // empty token.
            return Regex.Match(Page, "name=\"" + name + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;
        }

        public void CreateRole(string name)
        {
            Get("/Roles/Create");
            Post("/Roles/Create", "RoleName", name);
        }

        public void CreateUser(string name, string email, params string[] roles)
        {
            var fields = new List<string>() { "UserName", name, "Email", email, "Password", UserPassword };
            foreach (string role in roles)
            {
                fields.AddRange(new[] { "RoleNames", role });
            }
            Get("/Users/Create");
            Post("/Users/Create", fields.ToArray());
        }

        private string Read(HttpResponseMessage response, string url)
        {
            Url = url;
            // Only 302 is followed. Any other status that is not a success fails the test, with
            // the page body as the message.
            if (response.StatusCode == HttpStatusCode.Found)
            {
                return Get(response.Headers.Location.OriginalString);
            }
            Page = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, Page);
            return Page;
        }
    }
}
