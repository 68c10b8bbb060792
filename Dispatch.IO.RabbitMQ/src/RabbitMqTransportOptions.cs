namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Broker connection and exchange settings of the RabbitMQ transport (bound from the "RabbitMQ" section).
/// </summary>
public sealed class RabbitMqTransportOptions
{
    /// <summary>Broker host name.</summary>
    public string HostName { get; set; } = "localhost";

    /// <summary>Broker AMQP port.</summary>
    public int Port { get; set; } = 5672;

    /// <summary>User name for the broker.</summary>
    public string UserName { get; set; } = "guest";

    /// <summary>Password for the broker.</summary>
    public string Password { get; set; } = "guest";

    /// <summary>Virtual host to connect to.</summary>
    public string VirtualHost { get; set; } = "/";

    /// <summary>Direct exchange that carries point-to-point commands.</summary>
    public string CommandExchange { get; set; } = "dispatch.commands";

    /// <summary>Topic exchange that carries routed events.</summary>
    public string EventExchange { get; set; } = "dispatch.events";

    /// <summary>Whether consumer queues dead-letter rejected messages.</summary>
    public bool EnableDeadLetterQueue { get; set; } = true;

    /// <summary>Direct exchange that receives dead-lettered messages.</summary>
    public string DeadLetterExchange { get; set; } = "dispatch.deadletter";

    /// <summary>Appended to a queue name to form its dead-letter routing key.</summary>
    public string DeadLetterSuffix { get; set; } = ".dlq";
}
