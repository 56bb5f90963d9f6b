/*
 * Plain data holder pairing an item with its meta item and a sync action string.
 */
namespace Calnolio.Synctool.Library
{
    public class ItemData
    {
        public int ItemId { get; set; }
        public string? MetaItemName { get; set; }
        public string? ItemName { get; set; }
        public int MetaItemId { get; set; }
        public string? SyncAction { get; set; }
    }
}
