// Stand-in for the SharePoint Online client (Microsoft.SharePoint.Client, CSOM): lists and fields,
// read from the list's JSON file. Only the members that the library calls are here.
using System.Collections;

namespace Microsoft.SharePoint.Client
{
    public class List : ClientObject
    {
        internal List(ClientContext context, string title) : base(context)
        {
            Title = title;
            Fields = new FieldCollection(this);
        }

        public string Title { get; }

        public int ItemCount { get; private set; }

        public FieldCollection Fields { get; }

        internal override void Refresh() => ItemCount = ListStore.Read(this).Items.Count;

        public ListItemCollection GetItems(CamlQuery query) => new ListItemCollection(this, query);

        /// <summary>
        /// The creation information is ignored in this stub; in CSOM, its folder URL and leaf name
        /// decide where the new item is created.
        /// </summary>
        public ListItem AddItem(ListItemCreationInformation information) => new ListItem(this, new Dictionary<string, object?>());
    }

    public enum FieldType
    {
        Text,
        Note,
        Number,
        DateTime,
        Boolean
    }

    public class Field
    {
        public string InternalName { get; set; } = "";

        public FieldType FieldTypeKind { get; set; }
    }

    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        protected ClientObjectCollection(ClientContext context) : base(context) { }

        protected List<T> Items { get; set; } = new List<T>();

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        private readonly List _list;

        internal FieldCollection(List list) : base(list.Context) => _list = list;

        internal override void Refresh() => Items = ListStore.Read(_list).Fields;
    }
}
