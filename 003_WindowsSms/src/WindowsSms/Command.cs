/*
 * Holds one outgoing command: its id, an empty flag, payload bytes and length.
 */
namespace WindowsSms
{
	internal class Command
	{
		public ushort command_id;
		public bool empty;
		public byte[] buffer;
		public int data_length;
		public Command()
		{
		}
	}
}
