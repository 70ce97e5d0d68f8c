/*
 * Checks that XrefService.GetXrefsAsync returns a drawing's reference names in file order and
 * returns an empty list when the AutoCAD console is missing.
 */
using System.Threading.Tasks;
using DrawFix.Services;
using Xunit;

namespace DrawFix.Tests
{
    public class XrefServiceTests : Sandbox
    {
        [Fact]
        public async Task ListsTheDrawingsXrefsInOrder()
        {
            InstallAutoCAD("accoreconsole");
            var file = Drawing("site.dwg", "line 1", "xref walls.dwg", "xref ..\\grid.dwg");

            // Each "xref " line yields the text after it unchanged, including relative paths.
            Assert.Equal(new[] { "walls.dwg", "..\\grid.dwg" }, await new XrefService().GetXrefsAsync(file));
        }

        [Fact]
        public async Task WithoutTheConsoleTheListIsEmpty()
        {
            var service = new XrefService();

            Assert.False(service.IsAutoCADAvailable);
            // Without the console the service reports no references rather than failing.
            Assert.Empty(await service.GetXrefsAsync(Drawing("site.dwg", "xref walls.dwg")));
        }
    }
}
