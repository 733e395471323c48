/*
 * Checks that a PostgreSQL server accepts a connection by opening and closing one with Npgsql.
 * Failures are logged with the password removed from the connection string.
 */
using System.Data;

using Microsoft.Extensions.Logging;

using Npgsql;
namespace MileZo.InfrastructureDetectors;
public class PostgresqlDevice : IDevice
{
    private readonly string _connectionString;

    public PostgresqlDevice(string connectionString)
    {
        if (String.IsNullOrEmpty(connectionString))
        {
            throw new ArgumentException("message", nameof(connectionString));
        }
        _connectionString = connectionString;

    }
    public InfrastructureDeviceType DeviceType => InfrastructureDeviceType.PostgreSql;

    public bool ConnectTest(ILogger logger)
    {
        try
        {
            using NpgsqlConnection conn = new NpgsqlConnection(_connectionString);
            conn.Open();
            // The state is read before Close changes it. The using declaration disposes the
            // connection even when Open throws.
            var isOpen = conn.State == ConnectionState.Open;
            conn.Close();
            return isOpen;
        }
        catch (Exception ex)
        {
            logger.LogWarning($"{ex.FullExType()} {ex.FullMessage()}{Environment.NewLine}Fail ConnString:{MaskedConnectionString()}");
            return false;
        }
    }

    private string MaskedConnectionString()
    {
        try
        {
            // Clearing Password drops it from the rebuilt string, so it does not reach the log. If
            // the string cannot be parsed at all, a fixed placeholder is logged instead of the raw
            // value.
            var builder = new NpgsqlConnectionStringBuilder(_connectionString) { Password = null };
            return builder.ConnectionString;
        }
        catch (Exception)
        {
            return "***";
        }
    }
}
