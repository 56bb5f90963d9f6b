/*
 * Payload pairing a job id with one progress message string.
 */
namespace Calnolio.Synctool.Library
{
    public class ProgressNotificationRequest
    {
        public string? JobId { get; set; }

        public string? Message { get; set; }
    }
}
