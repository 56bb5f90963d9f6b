// Stand-in for the SharePoint Online client (Microsoft.SharePoint.Client, CSOM): items, queries and
// paging over the list's JSON file. Only the members that the library calls are here.
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ListItemCreationInformation
    {
    }

    /// <summary>
    /// Where the next page of a query starts: after the item with this ID.
    /// </summary>
    public class ListItemCollectionPosition
    {
        internal ListItemCollectionPosition(int afterId) => AfterId = afterId;

        internal int AfterId { get; }
    }

    /// <summary>
    /// Reads RowLimit and a Query/Where with one Eq (FieldRef Name, Value).
    /// </summary>
    public class CamlQuery
    {
        public string? ViewXml { get; set; }

        public ListItemCollectionPosition? ListItemCollectionPosition { get; set; }

        public static CamlQuery CreateAllItemsQuery() => new CamlQuery { ViewXml = "<View Scope='RecursiveAll'></View>" };

        public static CamlQuery CreateAllItemsQuery(int rowLimit) =>
            new CamlQuery { ViewXml = $"<View Scope='RecursiveAll'><RowLimit>{rowLimit}</RowLimit></View>" };
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        private readonly List _list;
        private readonly string _viewXml;
        private readonly int _afterId;

        internal ListItemCollection(List list, CamlQuery query) : base(list.Context)
        {
            _list = list;
            _viewXml = string.IsNullOrEmpty(query.ViewXml) ? "<View />" : query.ViewXml;
            _afterId = query.ListItemCollectionPosition?.AfterId ?? 0;
        }

        public ListItemCollectionPosition? ListItemCollectionPosition { get; private set; }

        internal override void Refresh()
        {
            var view = XElement.Parse(_viewXml);
            var limit = int.TryParse(view.Element("RowLimit")?.Value, out var rowLimit) ? rowLimit : int.MaxValue;
            // This stub reads only a single Eq condition, throws on anything else, and always
            // orders items by ID. CSOM also handles And, Or and other operators, and honours the
            // view's OrderBy.
            var condition = view.Element("Query")?.Element("Where")?.Elements().Single();
            var matches = ListStore.Read(_list).Items
                .Where(item => (int)item["ID"]! > _afterId && Matches(condition, item))
                .OrderBy(item => (int)item["ID"]!)
                .ToList();
            Items = matches.Take(limit).Select(values => new ListItem(_list, values)).ToList();
            ListItemCollectionPosition = matches.Count > limit ? new ListItemCollectionPosition(Items[^1].Id) : null;
        }

        private static bool Matches(XElement? condition, Dictionary<string, object?> item)
        {
            if (condition == null)
                return true;
            if (condition.Name != "Eq")
                throw new NotSupportedException("The SharePoint stand-in reads only <Eq> conditions, not <" + condition.Name + ">.");
            var field = (string?)condition.Element("FieldRef")?.Attribute("Name") ?? "";
            var wanted = condition.Element("Value")?.Value;
            var value = Convert.ToString(item.GetValueOrDefault(field), CultureInfo.InvariantCulture);
            return value == wanted
                || double.TryParse(value, CultureInfo.InvariantCulture, out var number)
                   && double.TryParse(wanted, CultureInfo.InvariantCulture, out var wantedNumber)
                   && number == wantedNumber;
        }
    }

    public class ListItem : ClientObject
    {
        private readonly List _list;
        private readonly Dictionary<string, object?> _changes = new Dictionary<string, object?>();

        internal ListItem(List list, Dictionary<string, object?> values) : base(list.Context)
        {
            _list = list;
            FieldValues = values;
        }

        /// <summary>
        /// 0 until a new item is saved.
        /// </summary>
        public int Id => FieldValues.TryGetValue("ID", out var id) ? Convert.ToInt32(id) : 0;

        public Dictionary<string, object?> FieldValues { get; }

        public object? this[string fieldName]
        {
            get => FieldValues.TryGetValue(fieldName, out var value)
                ? value
                : throw new InvalidOperationException($"The property or field '{fieldName}' has not been initialized.");
            set
            {
                FieldValues[fieldName] = value;
                _changes[fieldName] = value;
            }
        }

        /// <summary>
        /// Queues the values set since the last Update; a new item gets its ID when they are saved.
        /// </summary>
        public void Update()
        {
            var changes = new Dictionary<string, object?>(_changes);
            _changes.Clear();
            Context.Enqueue(() => FieldValues["ID"] = ListStore.Save(_list, Id, changes));
        }

        public void DeleteObject() => Context.Enqueue(() => ListStore.Delete(_list, Id));
    }
}
