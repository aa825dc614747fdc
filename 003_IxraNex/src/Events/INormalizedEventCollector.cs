using IxraNex.Configuration;

namespace IxraNex.Events;

public interface INormalizedEventCollector
{
    void Collect(
        AgentOptions options,
        string machineGuid,
        DateTime periodStartLocal,
        DateTime periodEndLocal,
        bool exclusivePeriodStart,
        Action<NormalizedSecurityEventDto> onEvent,
        CancellationToken cancellationToken);
}
