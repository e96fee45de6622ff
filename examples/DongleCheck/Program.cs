using System;
using RaldaZa.Secure;

namespace DongleCheck
{
    /// <summary>
    /// Asks the licence runtime for a dongle and prints what it finds.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            using (var dongle = new CxDongle())
            {
                Console.WriteLine("Exist: " + dongle.Exist());
                Console.WriteLine("Serial: '" + dongle.GetDongleSn() + "'");
                Console.WriteLine("Dongles: " + dongle.GetDongles().Count);
                Console.WriteLine("Login(1): " + dongle.Login(1));
                dongle.UpdateDongles();
            }
        }
    }
}
