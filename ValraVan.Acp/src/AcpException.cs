using System;

namespace ValraVan.Acp;

/// <summary>
/// Failure reported by an ACP agent, or a protocol violation when talking to one.
/// </summary>
public class AcpException : Exception
{
	/// <summary>Initializes a new instance with a message.</summary>
	public AcpException(string message) : base(message)
	{
	}

	/// <summary>Initializes a new instance with a message and the inner cause.</summary>
	public AcpException(string message, Exception inner) : base(message, inner)
	{
	}
}
