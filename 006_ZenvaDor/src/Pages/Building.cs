namespace ZenvaDor.Pages
{
    //Stores the name and id of a building
    public class Building
    {
        public string Name { get; set; }
        public int Id { get; set; }

        /// <summary>
        /// Name and Id are stored as given, with no checks.
        /// </summary>
        public Building(string name, int id)
        {
            Name = name;
            Id = id;
        }
    }
}
