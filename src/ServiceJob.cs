/*
 * Plain settable data for one queued sync operation: tenant, job id, list and view names, clear
 * flag, start point, user, plus index and count fields.
 */
using TestSyncLibrary;
using Serilog;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace Calnolio.Synctool.Library
{
    public class ServiceJob
    {

        /// <summary>
        /// String properties start as empty strings rather than null.
        /// </summary>
        public string Tenant { get; set; } = "";
        public bool ClearList { get; set; }
        public string JobId { get; set; } = "";
        public int StartPointId { get; set; }
        public string LoggedUserName { get; set; } = "";
        public string ListName { get; set; } = "";
        public string ViewName { get; set; } = "";

        public int Index { get; set; }

        public int TotalOperationInJob { get; set; }

        public int OperationJobIndex { get; set; }



    }
}
