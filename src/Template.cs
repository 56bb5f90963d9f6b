/*
 * Plain data describing a sync template: display fields, a favourite flag, start point settings
 * and the ListModel entries it covers.
 */
using System.Collections.Generic;

namespace Calnolio.Synctool.Library
{
    public class Template
    {
        public string? Name { get; set; }

        public string? Description { get; set; }

        public bool StartPointRequired { get; set; }

        public int StartPointMetaItemId { get; set; }

        public string? MetaItemName { get; set; }

        public string? Icon { get; set; }
        public bool Favourite { get; set; }

        public List<ListModel>? List { get; set; }

        public bool UseStartPoint { get; set; }
    }

}
