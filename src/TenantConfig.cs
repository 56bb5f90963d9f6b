/*
 * Per-tenant settings: templates, a connection value, a SharePoint URL, and service bus connection
 * details with a use flag.
 */
namespace Calnolio.Synctool.Library
{
    public class TenantConfig
    {
        public List<Template> Templates { get; set; }

        public string? Connection { get; set; }

        public string? SharePointUrl { get; set; }

        public string? ServiceBusConnection { get; set; }

        public bool UseServiceBus { get; set; }
    }
}
