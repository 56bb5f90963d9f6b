// Stand-in for PnP.Framework, which the registry here does not serve: a sign-in that issues no
// token, and the ListExists check, over the SharePoint stand-in's list files.
using Microsoft.SharePoint.Client;

namespace PnP.Framework
{
    public class AuthenticationManager
    {
        /// <summary>
        /// The app id, certificate and tenant are not checked: the stand-in has no sign-in.
        /// </summary>
        public static AuthenticationManager CreateWithCertificate(string clientId, string certificatePath, string certificatePassword, string azureADDomain) =>
            new AuthenticationManager();

        public ClientContext GetContext(string siteUrl) => new ClientContext(siteUrl);
    }

    public static class WebExtensions
    {
        public static bool ListExists(this Web web, string listTitle) => File.Exists(ListStore.PathOf(web.Context, listTitle));
    }
}
