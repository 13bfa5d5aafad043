using FenleLio.RDSM.Shared.Contracts;

namespace FenleLio.RDSM.Shared.Hubs;

/// <summary>
/// Calls the collector makes on the admin consoles connected to its hub.
/// </summary>
public interface IRdsmHubClient
{
    Task ReceiveCollectorInfo(CollectorInfo info);
    Task ReceiveSnapshot(DataSnapshot snapshot);
    Task ReceiveStatus(CollectorStatus status);
}
