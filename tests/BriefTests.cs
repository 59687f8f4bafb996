/*
 * Checks that a Brief written in either format loads back with the same fields. It also checks
 * that the outline text form writes only the fields that are set, and that Load rejects plain
 * notes, outline-like text and JSON with a non-numeric version, all with one fixed message. Each
 * test works in Folder, which the constructor creates.
 */
using System.IO;
using Xunit;

namespace Pelnozo.Studio.Tests {
    public class BriefTests : TempFolder {
        public BriefTests() { Directory.CreateDirectory(Folder); }

        [Theory]
        [InlineData("brief.exbrief", false)]
        [InlineData("brief.txt", true)]
        public void SavedBriefLoadsBack(string name, bool outline) {
            var path = Path.Combine(Folder, name);
            // The objective holds a blank line and a line shaped like a "Project:" header. The
            // round trip therefore shows that body text stays apart from the outline's headers.
            new Brief { version = 3, project = "Shop site", objective = "Sell online.\r\n\r\nProject: not a header", discipline = "Website",
                jobType = "website", productId = "product-1", timeline = "Within a month" }.Write(path, outline);
            var loaded = Brief.Load(path);
            Assert.Equal(new[] { "Shop site", "Sell online.\r\n\r\nProject: not a header", "Website", "website", "product-1", "Within a month" },
                new[] { loaded.project, loaded.objective, loaded.discipline, loaded.jobType, loaded.productId, loaded.timeline });
        }

        [Fact]
        public void OutlineWritesOnlyTheFieldsThatAreSet() {
            var path = Path.Combine(Folder, "brief.txt");
            new Brief { project = "Shop site", objective = "Sell online.", discipline = "", jobType = "website" }.Write(path, true);
            Assert.Equal("Project: Shop site\r\nJob type: website\r\n\r\nSell online.", File.ReadAllText(path));
        }

        [Theory]
        [InlineData("Sell online.")]
        [InlineData("Project: Shop site\nJob type: website")]
        [InlineData("{\"version\": \"three\"}")]
        public void OtherFilesAreNotBriefs(string text) {
            var path = Path.Combine(Folder, "notes.txt");
            File.WriteAllText(path, text);
            Assert.Equal("This file is not a Pelnozo project brief.", Assert.Throws<InvalidDataException>(() => Brief.Load(path)).Message);
        }
    }
}
