/*
 * Declares the callbacks ConnectionMgr uses to ask for install approval and to report status,
 * success, failure with a message, and disconnection.
 */
using System.Windows.Forms;

namespace WindowsSms
{
    public delegate bool BoolAction();

    internal interface ConnectionCallback
    {
        bool ConnectionConfirmInstallation();
        void ConnectionComplete(string errormsg);
        void ConnectionComplete();
        void Disconnected();
        void Status(string msg);
    }


}
