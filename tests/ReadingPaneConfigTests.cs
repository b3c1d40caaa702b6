/*
 * Checks that ParseConfig reads a capitalised IncludeNotes value of True as true for the first
 * configured entity.
 */
using TelriNia.Xrm.PowerPack.ReadingPane;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class ReadingPaneConfigTests
    {
        [Fact]
        public void IncludeNotesIgnoresCase()
        {
            Assert.True(ReadingPaneService.ParseConfig("<Entities><account><IncludeNotes>True</IncludeNotes></account></Entities>")[0].IncludeNotes);
        }
    }
}
