/*
 * Handles a contacts listing. A two-byte count message registers this object with the protocol
 * server as the extended handler. Each extended message is then parsed as typed records into a
 * Contact, which is passed to the callback. A message with empty telephone and display name ends
 * the listing successfully, and an interruption ends it as failed. isCompleted keeps End from
 * being reported twice.
 */
using System;
using System.Net;
using System.Text;

namespace WindowsSms
{
    class ContactsResponse : ResponseHandler, ExtendedHandler
    {
        ContactsCallback cc;
        ProtocolServer ps;
        bool isCompleted;
        public ContactsResponse(ContactsCallback cc, ProtocolServer ps)
        {
            this.cc = cc;
            this.ps = ps;
            this.isCompleted = false;
        }
        public void Message(ReceivedMessage rm)
        {
            // Only object 0 with a payload of exactly two bytes carries the count; anything else
            // is ignored.
            if (rm.object_id != 0 || rm.data_length != 2)
                return;

            // The count arrives big-endian, so bytes 00 05 give 5.
            ushort count = (ushort) IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rm.buffer, rm.data_offset));
            ps.SetExtended(count, this);

        }
        public void Emessage(ReceivedMessage rm)
        {
            int data_offset = rm.data_offset;
            int processed = 0;
            int all = rm.data_length;
            Contact c = new Contact();
            while (processed < all)
            {
                if (all - processed < 2)
                    break;
                // Each record is one type byte and one length byte (0–255), followed by that many
                // UTF-8 bytes.
                int rtype = rm.buffer[data_offset];
                int lng = rm.buffer[data_offset + 1];
                data_offset += 2;
                processed += 2;
                // The value is read only when it fits inside the payload.
                if (processed + lng <= all)
                {
                    SetRecord(c, rtype, Encoding.UTF8.GetString(rm.buffer, data_offset, lng));
                    data_offset += lng;
                    processed += lng;
                }
            }
            if (c.Telephone == "" && c.DisplayName == "" && !this.isCompleted)
            {
                cc.End(true);
                this.isCompleted = true;
                return;
            }
            c.Update();         
            cc.Contact(c);
        }
        public void Interrupted()
        {
            if (!this.isCompleted)
            {
                cc.End(false);
                this.isCompleted = true;
            }
        }
        void SetRecord(Contact c, int rtype, string p)
        {
            // Unknown record types leave the contact unchanged.
            switch (rtype)
            {
                case 0: c.Telephone = p; break;
                case 1: c.DisplayName = p; break;
                case 2: c.FirstName = p; break;
                case 3: c.LastName = p; break;
                default: return;
            }
        }
    }
}
