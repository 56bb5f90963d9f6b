/*
 * Contract for pushing a job's list statuses and progress messages.
 */
namespace Calnolio.Synctool.Library
{
    public interface INotificationSender
    {
        Task SendListStatus(string jobId, List<Status> statusListNames);
        Task SendProgress(string jobId, string message);
    }
}
