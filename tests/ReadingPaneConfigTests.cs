using System.Collections.Generic;
using TelriNia.Xrm.PowerPack.ReadingPane;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class ReadingPaneConfigTests
    {
        [Fact]
        public void StringifiedSettingsParseBackTheSame()
        {
            var written = new List<ConfigEntity>
            {
                new ConfigEntity
                {
                    EntityName = "incident", SubjectAttribute = "title", RegardingAttribute = "customerid",
                    BodyAttribute = "description", IncludeNotes = true,
                    Attributes = new List<ConfigAttribute> { new ConfigAttribute { Name = "prioritycode", Label = "Priority" } }
                },
                new ConfigEntity { EntityName = "account", SubjectAttribute = "name" }
            };

            var read = ReadingPaneService.ParseConfig(ReadingPaneService.StringifyConfig(written));

            Assert.Equal(2, read.Count);
            Assert.Equal(new[] { "incident", "title", "customerid", "description" },
                new[] { read[0].EntityName, read[0].SubjectAttribute, read[0].RegardingAttribute, read[0].BodyAttribute });
            Assert.True(read[0].IncludeNotes);
            Assert.Equal("prioritycode", Assert.Single(read[0].Attributes).Name);
            Assert.Equal("Priority", read[0].Attributes[0].Label);
            Assert.Equal("account", read[1].EntityName);
            Assert.Null(read[1].RegardingAttribute);
            Assert.False(read[1].IncludeNotes);
            Assert.Empty(read[1].Attributes);

            Assert.True(ReadingPaneService.ParseConfig("<Entities><account><IncludeNotes>True</IncludeNotes></account></Entities>")[0].IncludeNotes);
        }
    }
}
