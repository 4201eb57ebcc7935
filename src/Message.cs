/*
 * Shared constants: the entity message type and the bit widths of message fields.
 */
namespace SelroBex
{
	public static class Message
	{
		public const int ENTITY = 7;
		public const int MESSAGE_TYPE_NUM_BITS = 4;
		public const int MESSAGE_ENTITY_NUM_BITS = 5;
	}
}
