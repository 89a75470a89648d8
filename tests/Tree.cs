using System;
using System.IO;

namespace LorlaRel.Tests
{
    /// <summary>
    /// A temporary public folder tree for the ADODB stand-in: folders A (items dated 2020 and 2021, a
    /// hidden item dated 2025), A/A1 (empty) and B (one item).
    /// </summary>
    static class Tree
    {
        public static readonly DateTime Newest = new DateTime(2021, 6, 1, 12, 0, 0);

        public static string Create()
        {
            string root = Path.Combine(Path.GetTempPath(), "lorlarel-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(root, "A", "A1"));
            Directory.CreateDirectory(Path.Combine(root, "B"));
            Item(root, "A/a1.eml", new DateTime(2020, 1, 1));
            Item(root, "A/a2.eml", Newest);
            Item(root, "A/.hidden", new DateTime(2025, 1, 1));
            Item(root, "B/b1.eml", new DateTime(2019, 1, 1));
            return new Uri(root).AbsoluteUri;
        }

        static void Item(string root, string name, DateTime date)
        {
            string path = Path.Combine(root, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTime(path, date);
        }
    }
}
