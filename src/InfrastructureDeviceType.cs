/*
 * Kinds of backing service a device reports, shown in probe log lines.
 */
namespace MileZo.InfrastructureDetectors;

public enum InfrastructureDeviceType
{
    PostgreSql,
    RabbitMQ,
    Redis,
    MongoDb
}
