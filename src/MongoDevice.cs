/*
 * Checks that a MongoDB server answers by listing its database names with a client built from the
 * stored connection string. Optional login details switch the probe to an authenticated TLS 1.2
 * connection.
 */
using System.Security.Authentication;

using Microsoft.Extensions.Logging;

using MongoDB.Driver;

namespace MileZo.InfrastructureDetectors;
public class MongoDevice : IDevice
{
    private readonly string _connectionString;
    private readonly string? _loginDatabase;
    private readonly string? _username;
    private readonly string? _password;

    public InfrastructureDeviceType DeviceType => InfrastructureDeviceType.MongoDb;
    public MongoDevice(
        string connectionString,
        string? loginDatabase = null,
        string? username = null,
        string? password = null
        )
    {

        // Only the connection string is required; the login values may stay null.
        if (String.IsNullOrEmpty(connectionString))
        {
            throw new ArgumentException("message", nameof(connectionString));
        }


        _connectionString = connectionString;
        _loginDatabase = loginDatabase;
        _username = username;
        _password = password;
    }
    public bool ConnectTest(ILogger logger)
    {
        try
        {
            var settings = MongoClientSettings.FromUrl(new MongoUrl(_connectionString));
            // Caps the connect phase at five seconds, so a dead host fails one attempt quickly
            // before the detector's retry pause.
            settings.ConnectTimeout = TimeSpan.FromSeconds(5);

            // A blank login database leaves credentials and TLS as the URL defines them. Otherwise
            // the given user and password authenticate against that database.
            if (!String.IsNullOrWhiteSpace(_loginDatabase))
            {
                settings.SslSettings = new SslSettings
                {
                    EnabledSslProtocols = SslProtocols.Tls12
                };
                settings.Credential = MongoCredential.CreateCredential(_loginDatabase, _username, _password);
            }

            MongoClient client =
                new MongoClient(settings);

            // The server round trip is what proves reachability. An empty list counts as failure,
            // and any thrown error is logged and also reported as false.
            return client.ListDatabaseNames().ToList().Count > 0;
        }
        catch (Exception exc)
        {
            logger.LogWarning(exc.FullMessage());
            return false;
        }
    }
}
