/*
 * A console front end for the back end: Main hands the arguments to Run, which picks a command by
 * its first word, calls the matching back-end method with the remaining arguments and prints the
 * result. Every exception ends with its message printed and exit code 1. The long jobs print their
 * progress through the events that Watch attaches, and the list commands print through Print.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using LorlaRel.Common;
using LorlaRel.DataAccess;
using LorlaRel.DataEntities;
using LorlaRel.Library;

namespace LorlaRel.Example
{
    /// <summary>
    /// Plays the front end's part: each command makes one call of the back end, with its arguments
    /// from the command line, and prints what comes back, one item a line.
    /// </summary>
    static class Program
    {
        const string Usage = @"commands:
  config NAME [VALUE]
  createdb MASTER_CONNECTION_STRING DATABASE   (run from the folder holding Database.sql)
  index URL NAME [USER PASSWORD]
  count TREE_ID
  statistics TREE_ID NAME [USER PASSWORD]
  trees | actionplans | contentstats TREE_ID | folders TREE_ID | subfolders FOLDER_ID TREE_ID STAT_ID
  update FOLDER_ID OWNER EMAIL PLAN_ID NOTE
  users PREFIX
  pfcount URL [USER PASSWORD]";

        static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        static void Run(string[] a)
        {
            // No arguments give null here and an unknown word falls to default, and both print the
            // usage. A command missing a required argument throws IndexOutOfRangeException, which
            // Main reports.
            switch (a.FirstOrDefault())
            {
                case "config":
                    // With a value the setting is written first, so the line printed is the value
                    // read back after the write.
                    if (a.Length > 2)
                    {
                        Config.SetConfigValue(a[1], a[2]);
                    }
                    Console.WriteLine(Config.GetConfigValue(a[1]));
                    break;
                case "createdb":
                    // The check connects through the master connection string with only its
                    // catalog switched to the new name, e.g. "Server=s;Database=master" with
                    // LorlaRel gives a string for server s with Initial Catalog=LorlaRel.
                    if (Management.IsDatabaseExists(new SqlConnectionStringBuilder(a[1]) { InitialCatalog = a[2] }.ConnectionString))
                    {
                        Console.WriteLine(a[2] + " exists");
                        break;
                    }
                    Management.CreateLorlaRelDatabase(a[1], a[2]);
                    Console.WriteLine(a[2] + " created");
                    break;
                case "index":
                    // The tree name comes second on the command line but goes last to the call,
                    // and user and password default to empty strings.
                    Watch(new IndexManager()).CreatePublicFolderIndex(a[1], Arg(a, 3), Arg(a, 4), a[2]);
                    break;
                case "count":
                    Console.WriteLine(IndexManager.GetNumberOfPublicFolders(int.Parse(a[1])));
                    break;
                case "statistics":
                    int tree = int.Parse(a[1]);
                    // Single throws if no stored tree has this ID, so statistics need a tree made
                    // by index first.
                    string url = Statistics.GetFolderTrees().Cast<FolderTree>().Single(folderTree => folderTree.ID == tree).Url;
                    Watch(new IndexManager()).CreateContentStatistics(a[2], tree, url, Arg(a, 3), Arg(a, 4), Statistics.GetAllFolders(tree));
                    break;
                case "trees":
                    Print(Statistics.GetFolderTrees(), (FolderTree folderTree) => folderTree.ID + " " + folderTree.Name + " " + folderTree.Url);
                    break;
                case "actionplans":
                    Print(Statistics.GetActionPlans(), (object plan) => plan);
                    break;
                case "contentstats":
                    Print(Statistics.GetContentStatistics(int.Parse(a[1])), (object statistic) => statistic);
                    break;
                case "folders":
                    Print(Statistics.GetAllFolders(int.Parse(a[1])), (Folder folder) => string.Join(" | ", folder.ID, folder.Name,
                        folder.Key, folder.OwnerName, folder.OwnerEmail, folder.ActionPlanName, folder.Note));
                    break;
                case "subfolders":
                    Print(Statistics.GetSubfolders(int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3])), (Folder folder) => string.Join(" | ",
                        folder.ID, folder.Name, folder.Indexed ? "indexed" : "not indexed", folder.ItemCount, folder.LastModified,
                        folder.PassedSinceLastModification, folder.OwnerName, folder.ActionPlanName, folder.Note));
                    break;
                case "update":
                    // The plan is given as the numeric value of ActionPlan.
                    Statistics.UpdateFolder(new Folder { ID = int.Parse(a[1]), OwnerName = a[2], OwnerEmail = a[3], ActionPlan = (ActionPlan)int.Parse(a[4]), Note = a[5] });
                    Console.WriteLine("updated");
                    break;
                case "users":
                    Print(Statistics.GetUsers(a[1]), (object user) => user);
                    break;
                case "pfcount":
                    Console.WriteLine(Exchange.GetNumberOfPublicFolders(Exchange.CreateConnection(a[1], Arg(a, 2), Arg(a, 3)), a[1]));
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        static string Arg(string[] a, int index)
        {
            // Optional arguments that are absent become empty strings, e.g. index URL NAME gives
            // an empty user and password.
            return index < a.Length ? a[index] : "";
        }

        static IndexManager Watch(IndexManager manager)
        {
            // Each progress event prints number/count, then the folder's name and URL.
            manager.ProgressChanges += (name, url, number, count) => Console.WriteLine(number + "/" + count + " " + name + " " + url);
            manager.IndexingError += error => Console.WriteLine("error: " + error.Message);
            manager.IndexingCompleted += () => Console.WriteLine("completed");
            return manager;
        }

        static void Print<T>(IEnumerable items, Func<T, object> line)
        {
            // Each item is cast to T as it is read, so T must match the items' runtime type or the
            // loop throws InvalidCastException. Lambdas typed object print the item's ToString.
            foreach (T item in items)
            {
                Console.WriteLine(line(item));
            }
        }
    }
}
