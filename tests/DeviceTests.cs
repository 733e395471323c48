using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace MileZo.InfrastructureDetectors.Tests;

public class DeviceTests
{
    private readonly FakeLogger _logger = new();

    [Fact]
    public void PostgresqlDevice_fails_with_the_password_kept_out_of_the_log()
    {
        Assert.False(new PostgresqlDevice("Host=127.0.0.1;Username=postgres;Password=wrong-secret").ConnectTest(_logger));
        Assert.Equal(LogLevel.Warning, _logger.LatestRecord.Level);
        Assert.Contains("Fail ConnString:Host=127.0.0.1;Username=postgres", _logger.LatestRecord.Message);
        Assert.DoesNotContain("wrong-secret", _logger.LatestRecord.Message);

        Assert.False(new PostgresqlDevice("Host=127.0.0.1;Password=secret;Colour=blue").ConnectTest(_logger));
        Assert.EndsWith("Fail ConnString:***", _logger.LatestRecord.Message);

        Assert.Throws<ArgumentException>(() => new PostgresqlDevice(""));
    }

    [Fact]
    public void RedisDevice_fails_where_nothing_listens()
    {
        Assert.False(new RedisDevice("127.0.0.1:1").ConnectTest(_logger));
        Assert.Equal(LogLevel.Warning, _logger.LatestRecord.Level);
    }

    [Fact]
    public void RabbitMqDevice_fails_on_a_bad_connection_string()
    {
        Assert.False(new RabbitMqDevice("guest@127.0.0.1").ConnectTest(_logger));
        Assert.Contains("not a valid RabbitMQ connection string", _logger.LatestRecord.Message);

        Assert.False(new RabbitMqDevice("amqp://guest:guest@127.0.0.1:65536/").ConnectTest(_logger));
    }

    [Fact]
    public void MongoDevice_needs_a_listed_database_and_a_right_login()
    {
        Assert.True(new MongoDevice("mongodb://127.0.0.1:27017").ConnectTest(_logger));
        Assert.True(new MongoDevice("mongodb://127.0.0.1:27017", "admin", "app", "secret").ConnectTest(_logger));

        Assert.False(new MongoDevice("mongodb://127.0.0.1:27017", "admin", "app", "wrong").ConnectTest(_logger));
        Assert.Equal(LogLevel.Warning, _logger.LatestRecord.Level);

        Assert.False(new MongoDevice("mongodb://127.0.0.1:27018").ConnectTest(_logger));

        Assert.Throws<ArgumentException>(() => new MongoDevice(""));
    }
}
