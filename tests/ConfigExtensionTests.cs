/*
 * Drives ConfigExtension through Org.Run, which sends a command prefix with any argument appended
 * and returns the extension's JSON result for property checks. Every test starts from Empty, an
 * organization without records whose only metadata describes account and annotation, so any
 * setting record is one a command in the test wrote. The cases cover default settings saved and
 * read back, a reading-pane view saved as JSON, the toolbar toggle, an entity's attributes, and
 * the errors for a missing registration and an unknown command.
 */
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class ConfigExtensionTests
    {
        static Org Empty()
        {
            // Account carries one attribute valid for Advanced Find and one that is not, and
            // annotation is marked not valid. The entity and attribute lists checked below come
            // back with only the valid ones.
            return new Org(XElement.Parse(
                "<organization>"
                + "<metadata entity='account' label='Account' advancedfind='true'>"
                + "<attribute name='telephone1' label='Main Phone' advancedfind='true' /><attribute name='versionnumber' advancedfind='false' /></metadata>"
                + "<metadata entity='annotation' label='Note' advancedfind='false' />"
                + "</organization>"));
        }

        /// <summary>
        /// Reads one string property from each element of a JSON array, keeping array order.
        /// </summary>
        static string[] Names(JsonElement list, string property)
        {
            return list.EnumerateArray().Select(e => e.GetProperty(property).GetString()).ToArray();
        }

        [Fact]
        public void DefaultSettingsAreCreatedAndReadBack()
        {
            var org = Empty();
            Assert.True(org.Run("ConfigExtension", "SAVECONFIGGGG").GetProperty("Success").GetBoolean());

            var result = org.Run("ConfigExtension", "EXPDISTXXX");

            Assert.Equal("", result.GetProperty("ErrorMessage").GetString());
            var entities = result.GetProperty("ReadingPaneEntityList");
            // The default list is expected in this order, including entities that have no metadata
            // in this organization.
            Assert.Equal(new[] { "account", "activitypointer", "knowledgearticle" }, Names(entities, "EntityName"));
            Assert.Equal("name", entities[0].GetProperty("SubjectAttribute").GetString());
            Assert.True(entities[0].GetProperty("IncludeNotes").GetBoolean());
            Assert.Equal(new[] { "Main Phone", "Email" }, Names(entities[0].GetProperty("Attributes"), "Label"));
            Assert.True(result.GetProperty("ShowToolbar").GetBoolean());
            Assert.Equal(new[] { "account" }, Names(result.GetProperty("Entities"), "LogicalName"));
        }

        [Fact]
        public void SavedViewReadsBackTheSame()
        {
            var org = Empty();
            // The JSON after the prefix holds a Pane array whose second entry leaves out
            // RegardingAttribute and BodyAttribute.
            var saved = org.Run("ConfigExtension", "SAVEVIEWRCK{\"Pane\":["
                + "{\"EntityName\":\"incident\",\"SubjectAttribute\":\"title\",\"RegardingAttribute\":\"customerid\",\"BodyAttribute\":\"description\","
                + "\"IncludeNotes\":true,\"Attributes\":[{\"Name\":\"prioritycode\",\"Label\":\"Priority\"}]},"
                + "{\"EntityName\":\"account\",\"SubjectAttribute\":\"name\",\"IncludeNotes\":false,\"Attributes\":[]}]}");
            Assert.True(saved.GetProperty("Success").GetBoolean());

            var entities = org.Run("ConfigExtension", "EXPDISTXXX").GetProperty("ReadingPaneEntityList");

            Assert.Equal(new[] { "incident", "account" }, Names(entities, "EntityName"));
            Assert.Equal(new[] { "title", "customerid", "description" },
                new[] { "SubjectAttribute", "RegardingAttribute", "BodyAttribute" }.Select(p => entities[0].GetProperty(p).GetString()));
            Assert.True(entities[0].GetProperty("IncludeNotes").GetBoolean());
            Assert.Equal(new[] { "prioritycode" }, Names(entities[0].GetProperty("Attributes"), "Name"));
            Assert.Equal(new[] { "Priority" }, Names(entities[0].GetProperty("Attributes"), "Label"));
            Assert.Equal("name", entities[1].GetProperty("SubjectAttribute").GetString());
            // An attribute left out when saving reads back as JSON null, not as an empty string.
            Assert.Equal(JsonValueKind.Null, entities[1].GetProperty("RegardingAttribute").ValueKind);
            Assert.False(entities[1].GetProperty("IncludeNotes").GetBoolean());
            Assert.Empty(entities[1].GetProperty("Attributes").EnumerateArray());
        }

        [Fact]
        public void ToolbarToggle()
        {
            var org = Empty();
            org.Run("ConfigExtension", "TOGGLETOOLBARRRHIDE");
            // The reply to the hide command is not checked, and this separate read shows its
            // effect.
            Assert.False(org.Run("ConfigExtension", "EXPRPCXXX").GetProperty("ShowToolbar").GetBoolean());

            var result = org.Run("ConfigExtension", "TOGGLETOOLBARRRMAYBE");
            Assert.False(result.GetProperty("Success").GetBoolean());
            // An unrecognised toggle value fails, and the message repeats that value after the
            // colon.
            Assert.Equal("VALUE: MAYBE", result.GetProperty("ErrorMessage").GetString());
        }

        [Fact]
        public void AttributesOfAnEntity()
        {
            var org = Empty();
            var attributes = org.Run("ConfigExtension", "GETATTRIBUTESXXaccount").GetProperty("Attributes");
            Assert.Equal(new[] { "telephone1" }, Names(attributes, "LogicalName"));
            Assert.Equal("Main Phone", attributes[0].GetProperty("DisplayName").GetProperty("UserLocalizedLabel").GetProperty("Label").GetString());

            Assert.Contains("entity", org.Run("ConfigExtension", "GETATTRIBUTESXX").GetProperty("ErrorMessage").GetString());
            var missing = org.Run("ConfigExtension", "GETATTRIBUTESXXnope");
            Assert.False(missing.GetProperty("Success").GetBoolean());
            Assert.Equal("Unable to put datafrom nope. Please ensure the entity _exists.", missing.GetProperty("ErrorMessage").GetString());
        }

        [Fact]
        public void RegisterWithoutRegistrationAndUnknownCommand()
        {
            var org = Empty();
            var register = org.Run("ConfigExtension", "REGISTER");
            Assert.False(register.GetProperty("Success").GetBoolean());
            // Empty holds no setting record, so no licence key is found, and the extension reports
            // the no-registration failure in its result rather than letting the exception escape.
            Assert.StartsWith("There is no current registration", register.GetProperty("ErrorMessage").GetString());

            // The message ends after the colon and space, without the unknown command text.
            Assert.Equal("Unknown parameter string: ", org.Run("ConfigExtension", "WHATEVER").GetProperty("ErrorMessage").GetString());
        }
    }
}
