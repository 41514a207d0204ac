/*
 * Receives contacts one at a time, then End reports whether fetching completed.
 */
using System.Windows.Forms;

namespace WindowsSms
{
    public interface ContactsCallback
    {
        void Contact(Contact c);
        void End(bool completed);
    }


}
