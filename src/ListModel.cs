/*
 * Plain data holder for one list: id, name, view, meta item names and start point meta item id.
 */
namespace Calnolio.Synctool.Library
{
    public class ListModel
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? View { get; set; }
        public List<string>? MetaItems { get; set; }

        public int StartPointMetaItemId { get; set; }
    }
}
