// Stand-in for the SharePoint Online client (Microsoft.SharePoint.Client, CSOM), which the registry
// here does not serve. A site is a folder under SHAREPOINT_STUB_DIR and each list a JSON file in it;
// see ListStore. Only the members that the library calls are here.
namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// One site. Loads, updates and deletes are queued and run in order at ExecuteQuery.
    /// </summary>
    public class ClientContext : IDisposable
    {
        private readonly List<Action> _pending = new List<Action>();

        public ClientContext(string webFullUrl)
        {
            var root = Environment.GetEnvironmentVariable(ListStore.FolderVariable);
            if (string.IsNullOrEmpty(root))
                throw new InvalidOperationException(ListStore.FolderVariable + " names no folder for the SharePoint stand-in.");
            var uri = new Uri(webFullUrl);
            var parts = new[] { root, uri.Host }.Concat(Uri.UnescapeDataString(uri.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries));
            Url = webFullUrl;
            Folder = Path.Combine(parts.ToArray());
            Web = new Web(this);
            Site = new Site(Web);
        }

        public string Url { get; }

        internal string Folder { get; }

        public Web Web { get; }

        public Site Site { get; }

        public void Load<T>(T clientObject) where T : ClientObject => _pending.Add(clientObject.Refresh);

        internal void Enqueue(Action action) => _pending.Add(action);

        /// <summary>
        /// Runs what is queued; the queue is emptied first, so a failed action is not sent again.
        /// </summary>
        public void ExecuteQuery()
        {
            var actions = _pending.ToList();
            _pending.Clear();
            foreach (var action in actions)
                action();
        }

        public Task ExecuteQueryAsync()
        {
            ExecuteQuery();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Drops what is still queued; nothing else is held open.
        /// </summary>
        public void Dispose() => _pending.Clear();
    }

    public abstract class ClientObject
    {
        protected ClientObject(ClientContext context) => Context = context;

        public ClientContext Context { get; }

        /// <summary>
        /// Reads this object's state from the list files; runs at ExecuteQuery after a Load.
        /// </summary>
        internal virtual void Refresh() { }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context) : base(context) => Lists = new ListCollection(context);

        public ListCollection Lists { get; }
    }

    public class Site
    {
        internal Site(Web rootWeb) => RootWeb = rootWeb;

        public Web RootWeb { get; }
    }

    public class ListCollection : ClientObject
    {
        internal ListCollection(ClientContext context) : base(context) { }

        /// <summary>
        /// A list that does not exist fails when it is first used at ExecuteQuery.
        /// </summary>
        public List GetByTitle(string title) => new List(Context, title);
    }
}
