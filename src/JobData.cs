/*
 * Plain data holder for a job request: a template name, two optional ID lists and two boolean
 * flags.
 */
using System.ComponentModel.DataAnnotations;

namespace Calnolio.Synctool.Library
{
    public class JobData
    {
        public string? templateName { get; set; }

        public List<int>? checkStartPointIDs { get; set; }

        public List<int>? listIDs { get; set; }

        public bool allSync { get; set; }

        public bool clearList { get; set; }
    }
}
