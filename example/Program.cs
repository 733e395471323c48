using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using MileZo.InfrastructureDetectors;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSingleton(services =>
{
    var detector = new InfrastructureDetector(services.GetRequiredService<ILoggerFactory>());
    if (builder.Configuration.GetConnectionString("Postgres") is { } postgres)
        detector.AddDevice("postgres", new PostgresqlDevice(postgres));
    if (builder.Configuration.GetConnectionString("Redis") is { } redis)
        detector.AddDevice("redis", new RedisDevice(redis));
    if (builder.Configuration.GetConnectionString("RabbitMq") is { } rabbitMq)
        detector.AddDevice("rabbitmq", new RabbitMqDevice(rabbitMq));
    if (builder.Configuration.GetConnectionString("Mongo") is { } mongo)
        detector.AddDevice("mongo", new MongoDevice(mongo,
            builder.Configuration.GetConnectionString("MongoLoginDatabase"),
            builder.Configuration.GetConnectionString("MongoUser"),
            builder.Configuration.GetConnectionString("MongoPassword")));
    return detector;
});

builder.Build().EnsureInitlized();
Console.WriteLine("Every device answered.");
