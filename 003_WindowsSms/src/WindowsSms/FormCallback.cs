/*
 * Declares a delegate type that takes no arguments and returns nothing.
 */
using System.Windows.Forms;

namespace WindowsSms
{
    public delegate void FormCallback();
}
