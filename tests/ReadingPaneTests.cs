/*
 * Runs the reading pane extension through the plug-in host with a JSON query and checks the
 * returned record, the failure messages and which requests are sent. A private value formatter is
 * also reached by reflection to pin down how each attribute type becomes display text.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.ReadingPane;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class ReadingPaneTests
    {
        /// <summary>
        /// Builds the query JSON for an incident. Revenue is listed first but has the higher
        /// DisplayOrder, so a sorted result must put Priority before Revenue.
        /// </summary>
        static string Query(string id, bool includeNotes)
        {
            return "{\"EntityId\":\"" + id + "\",\"ConfigEntity\":{\"EntityName\":\"incident\",\"SubjectAttribute\":\"title\","
                + "\"RegardingAttribute\":\"customerid\",\"BodyAttribute\":\"description\",\"IncludeNotes\":" + (includeNotes ? "true" : "false") + ","
                + "\"Attributes\":[{\"Name\":\"revenue\",\"Label\":\"Revenue\",\"DisplayOrder\":2},{\"Name\":\"prioritycode\",\"Label\":\"Priority\",\"DisplayOrder\":1}]}}";
        }

        [Fact]
        public void RecordComesBackWithLabelsInOrderAndNewestNotesFirst()
        {
            var result = Org.Sample().Run("ReadingPaneExtension", Query(Org.ChildCase, true));

            Assert.True(result.GetProperty("Success").GetBoolean());
            var record = result.GetProperty("Record");
            Assert.Equal("Printer jams", record.GetProperty("Subject").GetString());
            Assert.Equal("Paper jams in tray 2 since Monday.", record.GetProperty("Body").GetString());
            var regarding = record.GetProperty("Regarding");
            Assert.Equal("Contoso", regarding.GetProperty("Name").GetString());
            Assert.Equal("account", regarding.GetProperty("TypeName").GetString());
            Assert.Equal("6a3c0a8e-0000-0000-0000-000000000020", regarding.GetProperty("ID").GetString());
            // Labels follow DisplayOrder, 1 then 2, not the order in which the query lists them.
            Assert.Equal(new[] { "Priority", "Revenue" }, record.GetProperty("Labels").EnumerateArray().Select(l => l.GetProperty("Name").GetString()));

            var notes = record.GetProperty("Notes").EnumerateArray().ToList();
            // Notes come newest first, each with a title, a creator name and a creation time shown
            // as a short date with a 12-hour time; the total count matches the notes returned.
            Assert.Equal(new[] { "Photo of the tray", "First call" }, notes.Select(n => n.GetProperty("Title").GetString()));
            Assert.Equal(new[] { "Sam Okafor", "Dana Reyes" }, notes.Select(n => n.GetProperty("CreatedBy").GetString()));
            Assert.Equal("12/2/2026 2:15 PM", notes[0].GetProperty("CreatedOn").GetString());
            Assert.Equal(2, result.GetProperty("NotesTotalRecordCount").GetInt32());
        }

        [Fact]
        public void FailuresSkippedNotesAndNoAttributeList()
        {
            var org = Org.Sample();
            string missing = "6a3c0a8e-0000-0000-0000-0000000000ff";

            var result = org.Run("ReadingPaneExtension", Query(missing, true));
            Assert.False(result.GetProperty("Success").GetBoolean());
            // A well-formed id with no record gives a not-found message naming the entity and id.
            // A malformed id gives exactly the message of the FormatException that new Guid
            // throws, so the exception text passes through unchanged.
            Assert.Equal("incident With Id = " + missing + " Does Not Exist", result.GetProperty("ErrorMessage").GetString());

            result = org.Run("ReadingPaneExtension", Query("not-a-guid", true));
            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.Equal(Assert.ThrowsAny<FormatException>(() => new Guid("not-a-guid")).Message, result.GetProperty("ErrorMessage").GetString());

            // Clearing first means only this run's requests are counted. With notes off, a single
            // ExecuteMultipleRequest holding only the record's RetrieveRequest is sent, and Notes
            // comes back empty.
            org.Requests.Clear();
            result = org.Run("ReadingPaneExtension", Query(Org.ChildCase, false));
            Assert.True(result.GetProperty("Success").GetBoolean());
            Assert.IsType<RetrieveRequest>(Assert.Single(((ExecuteMultipleRequest)Assert.Single(org.Requests)).Requests));
            Assert.Empty(result.GetProperty("Record").GetProperty("Notes").EnumerateArray());

            // A configuration without Attributes still succeeds and returns an empty Labels list.
            result = org.Run("ReadingPaneExtension", "{\"EntityId\":\"" + Org.ChildCase + "\",\"ConfigEntity\":{\"EntityName\":\"incident\",\"SubjectAttribute\":\"title\"}}");
            Assert.True(result.GetProperty("Success").GetBoolean());
            Assert.Empty(result.GetProperty("Record").GetProperty("Labels").EnumerateArray());
        }

        [Fact]
        public void FormattedValueWinsElseAmountNumberAndName()
        {
            // GetValue is a private instance method taking the value, the attribute name and the
            // entity; the service is built with null, and these calls still succeed.
            MethodInfo getValue = typeof(ReadingPaneService).GetMethod("GetValue", BindingFlags.NonPublic | BindingFlags.Instance);
            var service = new ReadingPaneService(null);
            var entity = new Entity("incident");
            entity.FormattedValues["revenue"] = "$1,200.50";
            Func<object, string, string> value = (v, name) => (string)getValue.Invoke(service, new[] { v, name, entity });

            // A formatted value for the attribute wins over the raw value. Without one, a Money
            // prints its decimal and keeps the two places of 1200.50m as "1200.50", an option set
            // prints its number, and a reference prints its Name.
            Assert.Equal("$1,200.50", value(new Money(1200.50m), "revenue"));
            Assert.Equal("1200.50", value(new Money(1200.50m), "amount"));
            Assert.Equal("2", value(new OptionSetValue(2), "prioritycode"));
            Assert.Equal("Contoso", value(new EntityReference("account", Guid.NewGuid()) { Name = "Contoso" }, "customerid"));
        }
    }
}
