// Stand-in for Windows' Service Control Manager (System.ServiceProcess.ServiceController): one state
// file per service, <stand-in folder>/services/<name>.service, shared with stubs/bin/sc.exe. Lines
// key=value; state is STOPPED or RUNNING. A service never created is missing. Starting a service
// records its state only; nothing is launched. Compiled only on non-Windows build hosts.
using WindowsStandIns;

namespace System.ServiceProcess;

internal enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4,
}

internal sealed class ServiceController : IDisposable
{
    private readonly string _path;

    public ServiceController(string name)
    {
        _path = WindowsStandIn.Combine("services", name + ".service");
    }

    public ServiceControllerStatus Status =>
        ReadLines().Contains("state=RUNNING") ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

    public void Start() => WriteState("RUNNING");

    public void Stop() => WriteState("STOPPED");

    public void Refresh()
    {
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
    }

    private string[] ReadLines()
    {
        if (!File.Exists(_path))
            throw new InvalidOperationException($"Service {Path.GetFileNameWithoutExtension(_path)} was not found on computer '.'.");
        return File.ReadAllLines(_path);
    }

    private void WriteState(string state)
    {
        var lines = ReadLines().Where(l => !l.StartsWith("state=", StringComparison.Ordinal));
        File.WriteAllLines(_path, lines.Concat(new[] { "state=" + state }));
    }
}
