/*
 * Wraps one received frame whose buffer starts with the 6-byte header, so the payload begins at
 * data_offset 6.
 */
namespace WindowsSms
{
	internal class ReceivedMessage
	{
		public byte[] buffer;
		public ushort object_id;
		public int data_length;
		public int data_offset;
		public ReceivedMessage(byte[] buffer, int data_length, ushort object_id)
		{
			this.buffer = buffer;
			this.data_length = data_length;
			this.object_id = object_id;
			data_offset = 6;
		}
	}
}
