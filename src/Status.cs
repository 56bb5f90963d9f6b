/*
 * Mutable per-list progress record; ProcessImport changes one in place, broadcasts the list
 * holding it and appends it to the job JSON file.
 */
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Security.Cryptography;

namespace Calnolio.Synctool.Library
{
	public class Status
	{
		public string? JobId { get; set; }
		public int Id { get; set; }

		public string? Name { get; set; }
		public string? Message { get; set; }

		/// <summary>
		/// ProcessImport sets -1 when a run starts, 0 once the view is loaded, and 100 on failure
		/// paths.
		/// </summary>
		public int Progress { get; set; }

		public bool Process { get; set; }

		public string? Color { get; set; }

		public string? StartPointItemName { get; set; }

		public int StartPointItem { get; set; }

		public int TotalStartPointItemCount { get; set; }

		public int CurrentStartPointItemIndex { get; set; }

		public int TotalOperationInJob { get; set; }

		public int OperationJobIndex { get; set; }
		public string? LoggedUserName { get; set; }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public bool IsErrorOccured { get; set; }

		public string? SyncListMessage { get; set; }
    }
}
