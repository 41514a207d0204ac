using System;
using System.Windows.Forms;

namespace WindowsSms
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ClientForm());
        }
    }
}
