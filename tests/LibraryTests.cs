/*
 * Each test gets its own database, created from the master string in the constructor, and its own
 * tree from Tree.Create. The Manager helper records an IndexManager's events as short strings,
 * which the asserts compare in order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using LorlaRel.Common;
using LorlaRel.DataAccess;
using LorlaRel.DataEntities;
using LorlaRel.Library;
using Xunit;

namespace LorlaRel.Tests
{
    /// <summary>
    /// The jobs of LorlaRel.Library against the SQL Server stand-in (stubs/start), each test on a
    /// database of its own made by CreateLorlaRelDatabase.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// The database name is appended to this prefix, and ConnectRetryCount=0 makes a failed
        /// connection fail at once instead of retrying.
        /// </summary>
        const string Server = "Server=127.0.0.1;User ID=sa;Password=unchecked;ConnectRetryCount=0;Database=";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a new database name.
        /// </summary>
        readonly string database = "LorlaRelTest" + Guid.NewGuid().ToString("N");
        readonly string url = Tree.Create();
        readonly List<string> events = new List<string>();

        public LibraryTests()
        {
            // The example's usage text says database creation runs from the folder holding
            // Database.sql, so the test binaries' folder is made current first.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Management.CreateLorlaRelDatabase(Server + "master", database);
            Config.SetConfigValue(Config.PARAM_SQL_SERVER_CONNECTIONSTRING, Server + database);
        }

        IndexManager Manager()
        {
            IndexManager manager = new IndexManager();
            // Progress is kept as "name number/count", so an assert can split off either the
            // counter or the folder name.
            manager.ProgressChanges += (name, key, number, count) => events.Add(name + " " + number + "/" + count);
            manager.IndexingError += error => events.Add("error");
            manager.IndexingCompleted += () => events.Add("completed");
            return manager;
        }

        int Index()
        {
            Manager().CreatePublicFolderIndex(url, "", "", "tree");
            // The database is new, so the tree just indexed is the only one and comes first.
            return ((FolderTree)Statistics.GetFolderTrees()[0]).ID;
        }

        [Fact]
        public void CreatesTheDatabaseThatThenExists()
        {
            Assert.True(Management.IsDatabaseExists(Server + database));
            Assert.False(Management.IsDatabaseExists(Server + database + "Missing"));

            // Passes a script of its own with a GO line between two statements; the call must not
            // throw, and the database must exist afterwards.
            SQL.CreateLorlaRelDatabase(Server + "master", database + "Go", "CREATE TABLE CATEGORY (ID INT)\nGO\nINSERT INTO CATEGORY VALUES (1)");
            Assert.True(Management.IsDatabaseExists(Server + database + "Go"));
        }

        [Fact]
        public void IndexesTheTreeWithProgressAndCountsItsFolders()
        {
            IndexManager manager = Manager();
            manager.CreatePublicFolderIndex(url, "", "", "first");
            manager.CreatePublicFolderIndex(url, "", "", "second");
            manager.CreatePublicFolderIndex(url + "/missing", "", "", "none");

            // While indexing the total is not known, so each progress event carries -1 as its
            // count. Both runs give three folders, and the missing URL gives an error followed by
            // completed.
            string[] run = { "1/-1", "2/-1", "3/-1", "completed" };
            Assert.Equal(run.Concat(run).Concat(new[] { "error", "completed" }), events.Select(line => line.Split(' ').Last()));
            // Folders may arrive in any order, so the first run's names are sorted before
            // comparing.
            Assert.Equal(new[] { "A", "A1", "B" }, events.Take(3).Select(line => line.Split(' ')[0]).OrderBy(name => name));
            FolderTree second = (FolderTree)Statistics.GetFolderTrees()[1];
            Assert.Equal("second", second.Name);
            Assert.Equal(url, second.Url);
            Assert.Equal(3, IndexManager.GetNumberOfPublicFolders(second.ID));
        }

        [Fact]
        public void GathersContentStatisticsAndBrowsesThem()
        {
            int tree = Index();
            for (int run = 1; run <= 2; run++)
            {
                Manager().CreateContentStatistics("run " + run, tree, url, "", "", Statistics.GetAllFolders(tree));
            }
            // The first four events come from Index. The first statistics run then reports against
            // a known total of three, taken from the folder list passed in.
            Assert.Equal(new[] { "A 1/3", "A1 2/3", "B 3/3", "completed" }, events.Skip(4).Take(4));

            var statistics = Statistics.GetContentStatistics(tree).Cast<KeyValuePair<int, string>>().ToList();
            Assert.Equal(new[] { "run 1", "run 2" }, statistics.Select(statistic => statistic.Value));
            // -1 as the parent asks for the top-level folders of the tree in the given statistics
            // run.
            Folder a = Statistics.GetSubfolders(-1, tree, statistics[1].Key).First();
            Assert.Equal("A", a.Name);
            Assert.True(a.Indexed);
            Assert.Equal(2, a.ItemCount);
            Assert.Equal(Tree.Newest, a.LastModified);
            Assert.True(a.PassedSinceLastModification > TimeSpan.Zero);

            Folder a1 = Statistics.GetSubfolders(a.ID, tree, statistics[1].Key).Single();
            Assert.Equal("A1", a1.Name);
            Assert.True(a1.Indexed);
            Assert.Equal(DateTime.MinValue, a1.LastModified);
            // An ID past the last statistics run has no data, so the folder reads as not indexed.
            Assert.False(Statistics.GetSubfolders(a.ID, tree, statistics[1].Key + 1).Single().Indexed);

            // Each reading call leaves the connection free for the next command.
            using (SqlConnection connection = SQL.CreateConnection())
            {
                SQL.GetFolderTrees(connection);
                SQL.GetActionPlans(connection);
                SQL.GetContentStatistics(tree, connection);
                SQL.GetSubfolders(-1, tree, statistics[1].Key, connection);
                SQL.GetAllFolders(tree, connection);
                Assert.Equal(3, SQL.GetNumberOfPublicFolders(tree, connection));
            }
        }

        [Fact]
        public void AnnotatesAFolder()
        {
            int tree = Index();
            Folder folder = Statistics.GetAllFolders(tree).First();
            // A newly indexed folder starts with the MigrateToSharePoint plan.
            Assert.Equal(ActionPlan.MigrateToSharePoint, folder.ActionPlan);
            folder.OwnerName = "Ann Owner";
            folder.OwnerEmail = "ann@example.test";
            folder.ActionPlan = ActionPlan.Archived;
            folder.Note = "Keep until 2030";
            Statistics.UpdateFolder(folder);

            Folder updated = Statistics.GetAllFolders(tree).First();
            Assert.Equal(new[] { "Ann Owner", "ann@example.test", "Archived", "Keep until 2030" },
                new[] { updated.OwnerName, updated.OwnerEmail, updated.ActionPlanName, updated.Note });
            Assert.Equal(4, Statistics.GetActionPlans().Count);

            updated.Note = null;
            Statistics.UpdateFolder(updated);
            // A null note is read back as an empty string.
            Assert.Equal("", Statistics.GetAllFolders(tree).First().Note);
        }
    }
}
