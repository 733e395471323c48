/*
 * Contract for a backing service that reports its kind and probes whether it is reachable.
 */
using Microsoft.Extensions.Logging;

namespace MileZo.InfrastructureDetectors;
public interface IDevice
{
    InfrastructureDeviceType DeviceType { get; }
    bool ConnectTest(ILogger logger);
}
