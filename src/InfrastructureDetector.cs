/*
 * Holds named devices and, at startup, blocks until each one answers its connection probe. Devices
 * are registered through AddDevice. The host extension resolves the detector from the service
 * container and runs the wait loop over the devices one at a time.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


namespace MileZo.InfrastructureDetectors;
public class InfrastructureDetector
{
    private readonly ILogger _logger;

    /// <summary>
    /// Keyed by the caller's name, which prefixes every log line for the device.
    /// </summary>
    private readonly Dictionary<string, IDevice> DeviceList = [];
    public InfrastructureDetector(
        ILoggerFactory loggerFactory
        )

    {
        _logger = loggerFactory.CreateLogger(typeof(InfrastructureDetector).FullName);
    }

    public void EnsureAllDeviceInitlizated()
    {
        foreach (var item in DeviceList)
        {

            bool testResult;
            // The probe repeats with a two-second pause until it succeeds. There is no attempt
            // limit, so an unreachable device keeps the caller here and devices after it are not
            // probed.
            do
            {
                var device = item.Value;
                _logger.LogInformation($"{item.Key}-{device.DeviceType} connect test begin");

                testResult = device.ConnectTest(_logger);

                _logger.LogInformation($"{item.Key}-{device.DeviceType} test result: {(testResult ? "SUCCESS" : "FAIL")}");

                if (!testResult)
                    Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            while (testResult == false);
        }
    }
    public void AddDevice(string name, IDevice device)
    {
        // Dictionary.Add throws ArgumentException when the name is already registered.
        DeviceList.Add(name, device);
    }
}

public static class InfrastructureDetectorExtensions
{
    public static IHost EnsureInitlized(this IHost host)
    {
        EnsureInitlized(host.Services);
        return host;
    }
    public static void EnsureInitlized(IServiceProvider serviceProvider)
    {
        // GetRequiredService throws if the detector was not registered in the container.
        serviceProvider.GetRequiredService<InfrastructureDetector>().EnsureAllDeviceInitlizated();
    }
}
