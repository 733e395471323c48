/*
 * Checks that a Redis server is reachable by connecting once with StackExchange.Redis to the
 * endpoints listed in the stored string.
 */
using Microsoft.Extensions.Logging;

using StackExchange.Redis;
namespace MileZo.InfrastructureDetectors;
public class RedisDevice : IDevice
{
    private readonly string _connectionString;

    public InfrastructureDeviceType DeviceType => InfrastructureDeviceType.Redis;

    public RedisDevice(string connectionString)
    {
        _connectionString = connectionString;
    }

    public bool ConnectTest(ILogger logger)
    {
        try
        {
            // AbortOnConnectFail makes Connect throw when no endpoint answers within the 5000 ms
            // timeout. Failure therefore arrives through the catch rather than as a disconnected
            // multiplexer.
            ConfigurationOptions configOptions = new()
            {
                AbortOnConnectFail = true,
                Ssl = false,
                AllowAdmin = false,
                ConnectTimeout = 5000
            };

            // Each comma-separated piece becomes one endpoint, so "r1:6379,r2:6379" yields two.
            // The string is read as a plain endpoint list, not as a configuration string with
            // options.
            foreach (var item in _connectionString.Split(','))
            {
                configOptions.EndPoints.Add(item);
            }
            using var conn = ConnectionMultiplexer.Connect(configOptions);

            var isConnected = conn.IsConnected;
            conn.Close();

            return isConnected;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex.FullMessage());
            return false;
        }
    }
}
