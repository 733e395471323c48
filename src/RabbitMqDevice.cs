/*
 * Checks that a RabbitMQ broker accepts a connection. A URI-style connection string is split by a
 * regular expression into user, password, host, port and virtual host. Those parts configure a
 * client connection factory, and the async connect and close calls are waited on synchronously.
 * Any parse or connection error is logged and reported as false.
 */
using Microsoft.Extensions.Logging;

using RabbitMQ.Client;

namespace MileZo.InfrastructureDetectors;
public class RabbitMqDevice : IDevice
{
    private readonly string _connectionString;

    public InfrastructureDeviceType DeviceType => InfrastructureDeviceType.RabbitMQ;

    /// <summary>
    /// No check is made here. A null or malformed string surfaces only when ConnectTest parses it,
    /// where the error is caught and turned into false.
    /// </summary>
    public RabbitMqDevice(string conectionString)
    {
        _connectionString = conectionString;
    }


    public bool ConnectTest(ILogger logger)
    {
        try
        {
            var connBuilder = ConnectionStringBuilder.BuildConnectionString(_connectionString);

            // Broker continuation replies are limited to five seconds, and the TLS option carries
            // the host name as the expected server name.
            using var conn = new ConnectionFactory()
            {
                HostName = connBuilder.HostName,
                VirtualHost = connBuilder.VirtualHost,
                UserName = connBuilder.UserName,
                Password = connBuilder.Password,
                Port = connBuilder.Port,
                ContinuationTimeout = TimeSpan.FromSeconds(5),
                Ssl = new SslOption { ServerName = connBuilder.HostName }
            }
            .CreateConnectionAsync("TestConnection-" + Environment.MachineName)
            .GetAwaiter()
            .GetResult()
            ;
            // Captured before closing so the result reflects the connection as it was opened.
            var isOpen = conn.IsOpen;
            conn.CloseAsync().GetAwaiter().GetResult();
            return isOpen;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex.FullMessage());
            return false;
        }
    }

    internal class ConnectionStringBuilder
    {
        private const string ConnectionStringRegex = "^(.+)://(.+):(.+)@(.+):(.+)/(.*)$";

        public string Protocol { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string HostName { get; set; }
        public ushort Port { get; set; }
        public string VirtualHost { get; set; }
        public ConnectionStringBuilder(string connectionString)
        {
            InitConnectionString(connectionString);
        }
        private void InitConnectionString(string connectionString)
        {
            var matches = System.Text.RegularExpressions.Regex.Match(connectionString, ConnectionStringRegex);

            if (!matches.Success)
            {
                throw new InvalidCastException("The given value is not a valid RabbitMQ connection string!");
            }

            Protocol = matches.Groups[1].Value;
            UserName = matches.Groups[2].Value;
            Password = matches.Groups[3].Value;
            HostName = matches.Groups[4].Value;
            // ushort.Parse throws on a non-numeric or out-of-range port such as 70000, and
            // ConnectTest catches that error.
            Port = ushort.Parse(matches.Groups[5].Value);
            VirtualHost = matches.Groups[6].Value;

            // An empty trailing path maps to the default virtual host "/".
            if (VirtualHost.IsNullOrEmpty())
            {
                VirtualHost = "/";
            }
        }

        /// <summary>
        /// Applies the same pattern without parsing the port. A string can therefore pass here and
        /// still fail in the constructor.
        /// </summary>
        public static bool IsValidConnectionString(string connectionString)
        {
            var matches = System.Text.RegularExpressions.Regex.Match(connectionString, ConnectionStringRegex);
            return matches.Success;
        }

        public static ConnectionStringBuilder BuildConnectionString(string connectionString)
        {
            return new ConnectionStringBuilder(connectionString);
        }
    }
}
