/*
 * Checks SQLiteRepository on its own, each test on a new database file: a chapter tree saved and
 * read back with parents intact, a stored cover kept when an item read without it is saved again,
 * and a write refused while another connection holds the file.
 */
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using SolbeVia.IotaReader.Common;
using SolbeVia.IotaReader.Desktop;
using Xunit;

namespace SolbeVia.IotaReader.Tests
{
    public class SQLiteRepositoryTests
    {
        [Fact]
        public async Task SavesAnItemWithNestedChaptersAndReadsThemBackInTheSameHierarchy()
        {
            var repository = Fixtures.CreateRepository();
            var book = new ProductType { Id = 1, Name = "Book" };
            // The type is saved before the item that refers to it.
            await repository.SaveAsync(book);
            var item = new LibraryItem { Id = 42, Title = "Stone Garden", Author = "Ann Kenton", Type = book };
            await repository.SaveAsync(item);

            var part = new Chapter { Title = "Part one", PlayOrder = 1, Source = "part1.html", LibraryItem = item };
            // Parent links are set by hand alongside the Chapters lists, and the whole tree is
            // saved by one SaveAsync on its root.
            var section = new Chapter { Title = "Section", PlayOrder = 2, Source = "section.html", LibraryItem = item, Parent = part };
            section.Chapters.Add(new Chapter { Title = "Deep", PlayOrder = 3, Source = "deep.html", LibraryItem = item });
            section.Chapters[0].Parent = section;
            part.Chapters.Add(section);
            await repository.SaveAsync(part);
            await repository.SaveAsync(new Chapter { Title = "Part two", PlayOrder = 4, Source = "part2.html", LibraryItem = item });

            var chapters = (await repository.GetChaptersAsync(item)).ToList();

            // Only the two top-level chapters are returned, in order, with children nested under
            // them.
            Assert.Equal(new[] { "Part one", "Part two" }, chapters.Select(c => c.Title));
            var readSection = Assert.Single(chapters[0].Chapters);
            Assert.Equal("section.html", readSection.Source);
            // The read tree links each child to the same parent instance that the result holds.
            Assert.Same(chapters[0], readSection.Parent);
            Assert.Equal("Deep", Assert.Single(readSection.Chapters).Title);
            Assert.Empty(chapters[1].Chapters);
            Assert.Equal("Stone Garden", (await repository.GetAsync<LibraryItem>(42)).Title);
        }

        [Fact]
        public async Task AnItemReadWithoutItsCoverIsSavedWithTheStoredCover()
        {
            var repository = Fixtures.CreateRepository();
            await repository.SaveAsync(new LibraryItem { Id = 5, Title = "Tide Tables", CoverImage = new byte[] { 1, 2, 3 } });
            var item = await repository.GetAsync<LibraryItem>(5);

            item.Title = "Tide Tables, revised";
            // The item is saved again after being read back with a changed title.
            await repository.SaveAsync(item);

            var stored = Assert.Single(await repository.GetProductsAsync(true));
            Assert.Equal("Tide Tables, revised", stored.Title);
            // The title change is stored while the cover bytes written earlier are kept.
            Assert.Equal(new byte[] { 1, 2, 3 }, stored.CoverImage);
        }

        [Fact]
        public async Task SavingAnItemIntoADatabaseThatAnotherProgramHoldsFails()
        {
            SQLiteRepository lockedOut;
            using (Fixtures.Lock(Fixtures.CreateRepository(), out lockedOut))
            {
                // The lock gives up after its one second timeout; ThrowsAnyAsync also accepts
                // subclasses of SQLiteException.
                await Assert.ThrowsAnyAsync<SQLiteException>(() => lockedOut.SaveAsync(new LibraryItem { Id = 5, Title = "Tide Tables", CoverImage = new byte[] { 1 } }));
            }
        }
    }
}
