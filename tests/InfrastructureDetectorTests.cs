using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace MileZo.InfrastructureDetectors.Tests;

public class InfrastructureDetectorTests
{
    [Fact]
    public void EnsureInitlized_probes_every_device_of_the_host_in_the_order_added()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders().AddFakeLogging();
        builder.Services.AddSingleton(services =>
        {
            var detector = new InfrastructureDetector(services.GetRequiredService<ILoggerFactory>());
            detector.AddDevice("db", new PostgresqlDevice("Host=127.0.0.1;Username=postgres;Password=postgres"));
            detector.AddDevice("cache", new RedisDevice("127.0.0.1:6379,localhost:6379"));
            detector.AddDevice("bus", new RabbitMqDevice("amqp://guest:guest@127.0.0.1:5672/"));
            return detector;
        });
        using var host = builder.Build();

        Assert.Same(host, host.EnsureInitlized());

        Assert.Equal(
            new[] { "db-PostgreSql", "cache-Redis", "bus-RabbitMQ" }
                .SelectMany(d => new[] { $"{d} connect test begin", $"{d} test result: SUCCESS" }),
            DetectorMessages(host.Services.GetFakeLogCollector()));
    }

    [Fact]
    public void A_failed_device_is_retried_before_the_next_one_begins()
    {
        var collector = new FakeLogCollector();
        var detector = new InfrastructureDetector(
            LoggerFactory.Create(logging => logging.AddProvider(new FakeLoggerProvider(collector))));
        var flaky = new FlakyDevice();
        detector.AddDevice("flaky", flaky);
        detector.AddDevice("next", new FlakyDevice { Failures = 0 });

        detector.EnsureAllDeviceInitlizated();

        Assert.Equal(2, flaky.Probes);
        Assert.Equal(
            [
                "flaky-Redis connect test begin", "flaky-Redis test result: FAIL",
                "flaky-Redis connect test begin", "flaky-Redis test result: SUCCESS",
                "next-Redis connect test begin", "next-Redis test result: SUCCESS"
            ],
            DetectorMessages(collector));
    }

    [Fact]
    public void AddDevice_refuses_a_name_already_used()
    {
        var detector = new InfrastructureDetector(LoggerFactory.Create(_ => { }));
        detector.AddDevice("cache", new FlakyDevice());

        Assert.Throws<ArgumentException>(() => detector.AddDevice("cache", new FlakyDevice()));
    }

    private static IEnumerable<string> DetectorMessages(FakeLogCollector collector) =>
        collector.GetSnapshot()
            .Where(r => r.Category == typeof(InfrastructureDetector).FullName)
            .Select(r => r.Message);

    private class FlakyDevice : IDevice
    {
        public int Failures { get; init; } = 1;
        public int Probes { get; private set; }
        public InfrastructureDeviceType DeviceType => InfrastructureDeviceType.Redis;
        public bool ConnectTest(ILogger logger) => ++Probes > Failures;
    }
}
