/*
 * Holds a building's display name and numeric id, both settable after construction.
 */
using System.Windows;


namespace ZenvaDor
{
    public class Building
    {
        public Building(string name, int id)
        {
            Name = name;
            Id = id;
        }
        public string Name { get; set; }
        public int Id { get; set; }
    }
}
