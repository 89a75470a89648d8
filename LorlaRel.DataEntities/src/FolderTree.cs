namespace LorlaRel.DataEntities
{
    public class FolderTree
    {
        public int ID;
        public string Name;
        public string Url;

        public FolderTree(int id, string name, string url)
        {
            this.ID = id;
            this.Name = name;
            this.Url = url;
        }

        public override string ToString()
        {
            return Name;
        }
    }    
}
