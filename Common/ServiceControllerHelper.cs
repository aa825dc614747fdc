/*
 * Moves a Windows service to Stopped or Running and reports the outcome as a bool. It returns true
 * when the service reached the target state, was already in it, or is not installed. It returns
 * false for any other failure, including a wait of more than two minutes.
 */
using System.ServiceProcess;

namespace LogSentinelAgent.Common;

/// <summary>Остановка и запуск службы Windows без исключений: ошибки только в лог.</summary>
public static class ServiceControllerHelper
{
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromMinutes(2);

    public static bool StopSafe(string serviceName, Action<string>? log) =>
        TryChange(serviceName, ServiceControllerStatus.Stopped, log);

    public static bool StartSafe(string serviceName, Action<string>? log) =>
        TryChange(serviceName, ServiceControllerStatus.Running, log);

    private static bool TryChange(string serviceName, ServiceControllerStatus target, Action<string>? log)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            ServiceControllerStatus status;
            try
            {
                // The constructor does not look the service up, so Status is the first call that
                // does, and a service that is not installed fails here.
                status = service.Status;
            }
            catch (InvalidOperationException)
            {
                // A service that is not installed has nothing to stop or start.
                log?.Invoke($"Служба {serviceName} не найдена.");
                return true;
            }

            if (status == target)
            {
                log?.Invoke($"Служба {serviceName} уже в состоянии {target}.");
                return true;
            }

            if (target == ServiceControllerStatus.Stopped)
                service.Stop();
            else
                service.Start();

            // If the state is not reached within the limit, WaitForStatus throws a
            // TimeoutException, which the outer catch turns into false.
            service.WaitForStatus(target, WaitTimeout);
            log?.Invoke($"Служба {serviceName}: {target}.");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"Служба {serviceName}: не удалось перейти в {target}: {ex.Message}");
            return false;
        }
    }
}
