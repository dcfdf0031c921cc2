// The shortest class that Program.cs's AddHostedService<Worker>() needs: no file says what it does.
namespace VelsaNia;

public sealed class Worker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
