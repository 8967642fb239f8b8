using System;
using System.Windows.Forms;
using PrilaNor.Service;

namespace PrilaNor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            GlobalServices.Initialize();
            GlobalServices.StartAsync().Wait();
            Application.Run();
            GlobalServices.Stop();
        }
    }
}
