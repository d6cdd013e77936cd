/*
 * Holds shared limits: a message-size cap of 8388305 bytes, and default timeouts in milliseconds.
 */
namespace Garlanix.LocalConnection
{
	public class BriroVik
	{
		public const uint MaxMessageSize = 8 * 1024 * 1024 - 303;
		public const int DefaultConnectionTimeout = 5000;    // ms
		public const int DefaultDisconnectionTimeout = 1000; // ms
		public const int DefaultSendMessageTimeout = 5000;   // ms

	}

}
