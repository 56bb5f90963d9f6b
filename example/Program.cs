// The caller's part, as the worker that takes jobs off the queue plays it: configuration, a notifier
// and one job, read from the JSON file named on the command line.
using System.Text.Json;
using Calnolio.Synctool.Library;
using Microsoft.Extensions.Configuration;
using Serilog;

var config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
var job = JsonSerializer.Deserialize<ServiceJob>(File.ReadAllText(args[0]))!;
var tenant = config.GetSection("Tenants:" + job.Tenant).Get<TenantConfig>()!;

// SyncTool reports database errors through Serilog's static Log.
Log.Logger = new LoggerConfiguration()
    .WriteTo.File(Path.Combine(config["ConfigurationFileLocation:Temp"]!, "Logs", "synctool.txt"))
    .CreateLogger();

var statuses = new List<Status>
{
    new Status { Name = job.ListName, Process = true, JobId = job.JobId, TotalOperationInJob = job.TotalOperationInJob, OperationJobIndex = job.OperationJobIndex }
};
var import = new ProcessImport(new ConsoleNotifier(), config, tenant.Connection!, tenant.SharePointUrl!, job.Tenant, job.LoggedUserName);
if (job.StartPointId != 0)
    await import.ProcessStartPoints(statuses, job.ListName, job.ViewName, job.JobId, job.ClearList, job.StartPointId, job.Index);
else
    await import.ProcessLists(statuses, job.ListName, job.ViewName, job.JobId, job.ClearList);
Log.CloseAndFlush();

class ConsoleNotifier : INotificationSender
{
    public Task SendListStatus(string jobId, List<Status> statusListNames)
    {
        foreach (var status in statusListNames)
            Console.WriteLine($"{status.Name}: {status.Progress,3} {status.Color} {status.Message}");
        return Task.CompletedTask;
    }

    public Task SendProgress(string jobId, string message)
    {
        Console.WriteLine($"{jobId}: {message}");
        return Task.CompletedTask;
    }
}
