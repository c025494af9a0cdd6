using System;
using System.Threading;
using Xunit;
using Xunit.Abstractions;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class ItemCommandsTests
    {
        private readonly ITestOutputHelper output;
        public ItemCommandsTests(ITestOutputHelper output) => this.output = output;

        private void Try(string name, Func<string> f)
        {
            try { output.WriteLine(name + ": " + f()); }
            catch (Exception e) { output.WriteLine(name + " THREW " + e); }
        }

        [Fact]
        public void Probe()
        {
            using var d = new ItemCommandsDrive();
            Try("AddFavorite", () => d.Run("AddFavorite", d.PathOf(d.Folder.Name, "a.txt")) + " fav=" + (d.File.Favorite != null));
            Thread.Sleep(500);
            Try("RemoveFavorite", () => d.Run("RemoveFavorite", d.PathOf(d.Folder.Name, "a.txt")) + " fav=" + (d.File.Favorite != null));
            Try("AddFavorite missing", () => d.Run("AddFavorite", d.PathOf(d.Folder.Name, "nope.txt")) + " errors=" + string.Join("|", d.Errors));
            Try("GetBadge", () => d.Run("GetBadge", d.PathOf(d.Folder.Name, "a.txt")));
            Try("CheckIn", () => d.Run("CheckIn", d.PathOf(d.Folder.Name, "a.txt")));
            Try("CheckOut", () => d.Run("CheckOut", d.PathOf(d.Folder.Name, "a.txt")));
            Try("DiscardCheckOut", () => d.Run("DiscardCheckOut", d.PathOf(d.Folder.Name, "a.txt")));
            Try("Download", () => d.Run("Download", d.PathOf(d.Folder.Name, "a.txt")));
            Try("OpenOriginalLocation", () => d.Run("OpenOriginalLocation", d.PathOf(d.Folder.Name, "a.txt")));
            Thread.Sleep(2000);
            output.WriteLine("errors=" + string.Join("|", d.Errors));
        }
    }
}
