/*
 * Runs Exchange's public folder reads against a fresh tree from Tree.Create for each test,
 * checking folder counts, keys, item counts and newest item dates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorlaRel.DataAccess;
using LorlaRel.DataEntities;
using Xunit;

namespace LorlaRel.Tests
{
    public class ExchangeTests
    {
        readonly string url = Tree.Create();

        [Fact]
        public void CountsFoldersOfAllLevelsButNoItems()
        {
            // Three counts the folders A, A1 and B at every depth, and items are not counted.
            Assert.Equal(3, Exchange.GetNumberOfPublicFolders(Exchange.CreateConnection(url, "", ""), url));
        }

        [Fact]
        public void GetsSubfoldersAndTheirNewestVisibleItemDate()
        {
            ADODB.Connection connection = Exchange.CreateConnection(url, "user", "password");
            List<Folder> folders = Exchange.GetSubfolders(connection, url);

            Assert.Equal(new[] { "A", "B" }, folders.Select(folder => folder.Name).OrderBy(name => name));
            Folder a = folders.Single(folder => folder.Name == "A");
            Assert.Equal(url + "/A", a.Key);
            Assert.Equal(2, a.ItemCount);

            Assert.True(Exchange.FillUpContentIndexProperties(a, connection));
            Assert.Equal(Tree.Newest, a.LastModified);

            Folder a1 = Exchange.GetSubfolders(connection, a.Key).Single();
            Assert.True(Exchange.FillUpContentIndexProperties(a1, connection));
            // A folder with no visible items still succeeds, with DateTime.MinValue as its last
            // modification.
            Assert.Equal(DateTime.MinValue, a1.LastModified);

            // A folder with non-ASCII letters is made on disk to check that its key comes back
            // unescaped, not percent-encoded.
            Directory.CreateDirectory(new Uri(a.Key).LocalPath + "/Försäljning");
            Folder sales = Exchange.GetSubfolders(connection, a.Key).Single(folder => folder.Name == "Försäljning");
            Assert.Equal(a.Key + "/Försäljning", sales.Key);
            Assert.True(Exchange.FillUpContentIndexProperties(sales, connection));
        }
    }
}
