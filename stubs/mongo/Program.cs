// Stands in for a MongoDB server, which these machines cannot have, so that MongoDevice has one to reach.
// It speaks as much of the wire protocol as MongoDB.Driver needs to connect: it answers hello/isMaster,
// lists the databases named on its command line without a login (as a server without access control
// does), checks a SCRAM-SHA-256 login of its one user, and answers ok: 1 to any other command.
// Usage: dotnet run --project stubs/mongo -- PORT USER PASSWORD [DATABASE...]
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using MongoDB.Bson;
using MongoDB.Bson.Serialization;

const int OpReply = 1, OpQuery = 2004, OpMsg = 2013, Iterations = 4096;
var (user, databases) = (args[1], args[3..]);
var salt = RandomNumberGenerator.GetBytes(16);
var saltedPassword = Rfc2898DeriveBytes.Pbkdf2(args[2], salt, Iterations, HashAlgorithmName.SHA256, 32);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
for (var connectionId = 1; ; connectionId++)
{
    _ = Serve(await listener.AcceptTcpClientAsync(), connectionId);
}

async Task Serve(TcpClient client, int connectionId)
{
    using var _ = client;
    var stream = client.GetStream();
    string clientFirstBare = "", serverFirst = "", nonce = "";
    try
    {
        while (true)
        {
            var header = new byte[16];
            await stream.ReadExactlyAsync(header);
            var message = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 16];
            await stream.ReadExactlyAsync(message);
            var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
            // OP_QUERY: flags, collection name, skip, count, command. OP_MSG: flagBits, section kind 0, body.
            var start = opCode == OpQuery ? Array.IndexOf(message, (byte)0, 4) + 9 : 5;
            var command = BsonSerializer.Deserialize<BsonDocument>(message.AsSpan(start).ToArray());
            var answer = Answer(command).ToBson();
            var prefix = new byte[opCode == OpQuery ? 20 : 5];
            if (opCode == OpQuery) prefix[16] = 1; // numberReturned
            var reply = new byte[16 + prefix.Length + answer.Length];
            BinaryPrimitives.WriteInt32LittleEndian(reply, reply.Length);
            header.AsSpan(4, 4).CopyTo(reply.AsSpan(8)); // responseTo: the request's requestID
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(12), opCode == OpQuery ? OpReply : OpMsg);
            prefix.CopyTo(reply, 16);
            answer.CopyTo(reply, 16 + prefix.Length);
            await stream.WriteAsync(reply);
        }
    }
    catch (Exception e) when (e is EndOfStreamException or IOException)
    {
    }

    BsonDocument Answer(BsonDocument command)
    {
        switch (command.GetElement(0).Name.ToLowerInvariant())
        {
            case "hello" or "ismaster":
                return new BsonDocument
                {
                    { "ismaster", true }, { "isWritablePrimary", true }, { "helloOk", true },
                    { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 },
                    { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                    { "minWireVersion", 0 }, { "maxWireVersion", 17 },
                    { "saslSupportedMechs", new BsonArray { "SCRAM-SHA-256" } }, { "ok", 1 }
                };
            case "listdatabases":
                return new BsonDocument
                {
                    { "databases", new BsonArray(databases.Select(name =>
                        new BsonDocument { { "name", name }, { "sizeOnDisk", 0 }, { "empty", true } })) },
                    { "totalSize", 0 }, { "ok", 1 }
                };
            case "saslstart":
                clientFirstBare = Payload(command)[3..]; // after the "n,," header
                nonce = Attribute(clientFirstBare, 'r') + Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
                serverFirst = $"r={nonce},s={Convert.ToBase64String(salt)},i={Iterations}";
                return Sasl(serverFirst, done: false);
            case "saslcontinue":
                var clientFinal = Payload(command);
                var withoutProof = clientFinal[..clientFinal.IndexOf(",p=")];
                var authMessage = Encoding.UTF8.GetBytes($"{clientFirstBare},{serverFirst},{withoutProof}");
                var clientKey = HMACSHA256.HashData(saltedPassword, "Client Key"u8);
                var signature = HMACSHA256.HashData(SHA256.HashData(clientKey), authMessage);
                var proof = clientKey.Zip(signature, (k, s) => (byte)(k ^ s)).ToArray();
                if (Attribute(clientFirstBare, 'n') != user || Attribute(withoutProof, 'r') != nonce
                    || Attribute(clientFinal, 'p') != Convert.ToBase64String(proof))
                {
                    return new BsonDocument
                    {
                        { "ok", 0 }, { "code", 18 }, { "codeName", "AuthenticationFailed" },
                        { "errmsg", "Authentication failed." }
                    };
                }
                var serverKey = HMACSHA256.HashData(saltedPassword, "Server Key"u8);
                return Sasl("v=" + Convert.ToBase64String(HMACSHA256.HashData(serverKey, authMessage)), done: true);
            default:
                return new BsonDocument("ok", 1);
        }
    }
}

static string Payload(BsonDocument command) => Encoding.UTF8.GetString(command["payload"].AsByteArray);

static string? Attribute(string message, char name) =>
    message.Split(',').FirstOrDefault(part => part.StartsWith($"{name}="))?[2..];

static BsonDocument Sasl(string payload, bool done) => new()
{
    { "conversationId", 1 }, { "done", done }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) },
    { "ok", 1 }
};
