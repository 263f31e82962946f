/*
 * Drives the Vtiger datasource end to end against the HTTPS server at localhost, in the order a
 * host uses: initialize, prepare, read, finalize. The tests share no state, and each one builds
 * its own datasource through initialize. The login therefore happens per test in PrepareForRead,
 * which is where the wrong-key case fails. Progress and log events are captured through the
 * COM-facing delegates, so the tests see what a host would see.
 */
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.Vtiger.DelphiComDll;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace BravaLor.Datasources.Vtiger.Tests
{
    // Runs against the Vtiger stand-in (stubs/VtigerServer) on https://localhost and its data.json
    public class ImportTests
    {
        /// <summary>
        /// Builds the settings JSON by concatenation with a fixed URL and user name, so only the
        /// access key varies between tests.
        /// </summary>
        static VtigerDatasourceDelphiComDll initialize(string AccessKey)
        {
            var datasource = new VtigerDatasourceDelphiComDll();
            datasource.Initialize(@"{""Url"":""https://localhost"",""UserName"":""admin"",""AccessKey"":""" + AccessKey + @"""}", true);
            return datasource;
        }

        [Fact]
        public void ImportReturnsEachNonEmptyPhoneOnce()
        {
            var datasource = initialize("dTpkKgoF3VbZhS2q");
            var progress = new List<string>();
            // Only the descriptions are kept; the count and total are ignored.
            datasource.OnProgressInfo += (description, count, total) => progress.Add(description);
            datasource.PrepareForRead();

            var records = new List<JToken>();
            // The loop stops only when FinishedReading turns true. An empty portion before that
            // point is accepted, because the range check allows 0.
            while (!datasource.FinishedReading)
            {
                var portion = JArray.Parse(datasource.ReadNextData(2));
                Assert.InRange(portion.Count, 0, 2);
                records.AddRange(portion);
            }
            datasource.FinalizeDatasource();

            // Each record is one non-empty phone of one entity, so 10x5 yields two records, phone
            // and mobile. The records come in blocks by id prefix, in the same module order that
            // GetInfo lists, and the whole sequence must match exactly.
            Assert.Equal(new[] {
                "10x5 phone", "10x5 mobile", "10x6 phone", "10x6 fax", "10x7 mobile", "10x8 phone",
                "11x20 phone", "11x20 otherphone", "11x20 fax", "11x21 phone", "11x22 otherphone",
                "12x30 phone", "12x30 mobile", "12x31 homephone", "12x31 otherphone", "12x31 fax",
                "2x40 phone",
                "19x1 phone_work", "19x5 phone_work", "19x5 phone_mobile", "19x5 phone_fax", "19x5 phone_home", "19x5 phone_other" },
                records.Select(r => r["Identifier"] + " " + r["PhoneLabel"]));
            // records[1] is "10x5 mobile". Its PopUpUri joins the URL, the module and the number
            // after the x, so 10x5 gives module=Leads&record=5.
            var lead = records[1];
            Assert.Equal("Mr. John Smith", (string)lead["DisplayName"]);
            Assert.Equal("Lead", (string)lead["Type"]);
            Assert.Equal("+1 555 0102", (string)lead["PhoneNumber"]);
            Assert.Equal("https://localhost/index.php?module=Leads&view=Detail&record=5", (string)lead["PopUpUri"]);
            // Distinct and OrderBy make this check independent of the order in which the types
            // first appear.
            Assert.Equal(new[] { "Account", "Contact", "Lead", "User", "Vendor" }, records.Select(r => (string)r["Type"]).Distinct().OrderBy(t => t));
            // Contains lets other progress descriptions appear as well, but each module needs its
            // own "Reading Data from" entry.
            foreach (var module in new[] { "Leads", "Accounts", "Contacts", "Vendors", "Users" })
                Assert.Contains("Reading Data from " + module, progress);
        }

        [Fact]
        public void GetInfoNamesTheSupportedModulesTheServerLists()
        {
            var datasource = initialize("dTpkKgoF3VbZhS2q");
            datasource.PrepareForRead();

            // This is an exact string comparison, so the module order and the JSON formatting both
            // matter.
            Assert.Equal(@"[""Leads"",""Accounts"",""Contacts"",""Vendors"",""Users""]", datasource.GetInfo(@"{""Resource"":""info""}"));
            datasource.FinalizeDatasource();
        }

        [Fact]
        public void AWrongAccessKeyFailsToLogIn()
        {
            var datasource = initialize("wrong");

            // A wrong key passes Initialize and fails only in PrepareForRead. The exception
            // message must carry the server's INVALID_USER_CREDENTIALS code.
            var ex = Assert.Throws<AuthenticationFailedException>(() => datasource.PrepareForRead());
            Assert.Contains("INVALID_USER_CREDENTIALS", ex.Message);
        }

        [Fact]
        public async Task FinalizeDatasourceLogsTheSessionOut()
        {
            var datasource = initialize("dTpkKgoF3VbZhS2q");
            string sessionName = null;
            datasource.OnLog += (level, message) =>
            {
                // The session name is the last space-separated word of that log message. If no
                // such message arrives, it stays null and the URL ends with an empty sessionName.
                if (message.StartsWith("Logged on to Vtiger with session name "))
                    sessionName = message.Split(' ').Last();
            };
            datasource.PrepareForRead();

            var listTypes = "https://localhost/webservice.php?operation=listtypes&sessionName=" + sessionName;
            using (var client = new HttpClient())
            {
                // The same URL is called before and after FinalizeDatasource, first giving success
                // true and then false. This shows the server-side session is removed.
                Assert.True((bool)JObject.Parse(await client.GetStringAsync(listTypes))["success"]);
                datasource.FinalizeDatasource();
                Assert.False((bool)JObject.Parse(await client.GetStringAsync(listTypes))["success"]);
            }
        }
    }
}
