/*
 * Turns the device's reply to an SMS send request into a MessagingCallback call. An id of 0 means
 * success, and any other id reports failure.
 */
using System;
using System.Net;
using System.Text;

namespace WindowsSms
{
	internal class SmsSendingResponse : ResponseHandler
	{
		private MessagingCallback mh;
		public SmsSendingResponse(MessagingCallback mh)
		{
			this.mh = mh;
		}

		#region ResponseHandler Members

		public void Message(ReceivedMessage rm)
		{
			if (rm.object_id == 0)
				mh.MessageCompleteSuccess();
			else if (rm.data_length >= 2)
			{
				// The first two payload bytes are a big-endian recipient index, and the rest is
				// UTF-8 error text; a shorter payload falls back to index 0 and empty text.
				int rec_index = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rm.buffer, rm.data_offset));
				string s = Encoding.UTF8.GetString(rm.buffer, rm.data_offset+ 2, rm.data_length - 2);
				mh.MessageCompleteFail(rm.object_id, rec_index, s);
			}
			else
				mh.MessageCompleteFail(rm.object_id, 0, "");
		}

		#endregion
	}
}
