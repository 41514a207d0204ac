/*
 * Declares the callback interfaces and delegate types through which message results, connection
 * status text and wait conditions are passed between components.
 */
using System.Windows.Forms;

namespace WindowsSms
{
    internal interface ResponseHandler
    {
        void Message(ReceivedMessage rm);
    }

    internal interface ExtendedHandler
    {
        void Emessage(ReceivedMessage rm);
        void Interrupted();
    }

    public delegate bool WaitCondition();

    /// <summary>
    /// Its parameters match MessagingCallback.MessageCompleteFail, so that method can be bound to
    /// this delegate.
    /// </summary>
    public delegate void MessageCompleteFail_del(int error_code, int rec_index, string message);

    public interface MessagingCallback
    {
        void MessageCompleteSuccess();
        void MessageCompleteFail(int error_code, int rec_index, string message);
    }

    public delegate void StatusUpdate(string message, bool enableButton);

    public delegate void Continue();


}
