/*
 * Payload pairing a job id with a snapshot of list statuses.
 */
namespace Calnolio.Synctool.Library
{
    public class StatusNotificationRequest
    {
        public  string? JobId { get; set; }

        public List<Status>? StatusList { get; set; }

    }
}
