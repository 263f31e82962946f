/*
 * Checks settings handling and the field list with no server involved. Initialize returns the
 * settings as JSON or throws ArgumentException for a missing or empty value. AutoCreateFields and
 * GetTotalRecords are called on a datasource that was never initialized.
 */
using BravaLor.Datasources.Vtiger.DelphiComDll;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace BravaLor.Datasources.Vtiger.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void InitializeMakesTheUrlTheServersHttpsRoot()
        {
            var settings = JObject.Parse(new VtigerDatasourceDelphiComDll().Initialize(
                @"{""Url"":""http://crm.example.com:8080/vtiger/index.php?module=Home"",""UserName"":""admin"",""AccessKey"":""key""}", true));

            Assert.Equal("https://crm.example.com/", (string)settings["Url"]);
            Assert.Equal("admin", (string)settings["UserName"]);
            Assert.Equal("key", (string)settings["AccessKey"]);
        }

        /// <summary>
        /// A missing UserName is rejected just like an empty value, and each message must match
        /// exactly.
        /// </summary>
        [Theory]
        [InlineData(@"{""Url"":"""",""UserName"":""admin"",""AccessKey"":""key""}", "Invalid Vtiger URL")]
        [InlineData(@"{""Url"":""https://crm.example.com"",""AccessKey"":""key""}", "Invalid UserName")]
        [InlineData(@"{""Url"":""https://crm.example.com"",""UserName"":""admin"",""AccessKey"":""""}", "Invalid AccessKey: Please log in to Vtiger and visit the MyPreferences section to obtain the access key.")]
        public void InitializeRejectsAnEmptySetting(string JsonSettings, string Message)
        {
            var ex = Assert.Throws<ArgumentException>(() => new VtigerDatasourceDelphiComDll().Initialize(JsonSettings, true));
            Assert.Equal(Message, ex.Message);
        }

        [Fact]
        public void AutoCreateFieldsGivesTheSixFieldsAndTheTotalIsNotKnown()
        {
            var datasource = new VtigerDatasourceDelphiComDll();
            var fields = JArray.Parse(datasource.AutoCreateFields())
                .Select(f => (string)f["Identifier"] + ":" + (string)f["FieldType"]);

            // The order and the enum names both count here, for example "PhoneNumber:Phone".
            Assert.Equal(new[] { "Identifier:Text", "DisplayName:LongText", "Type:Text",
                "PhoneNumber:Phone", "PhoneLabel:Text", "PopUpUri:Uri" }, fields);
            // Without Initialize, the total comes back as -1.
            Assert.Equal(-1, datasource.GetTotalRecords());
        }
    }
}
