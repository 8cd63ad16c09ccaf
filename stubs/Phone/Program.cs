// Stand-in playing the phone: console entry; connects to the PC named on the command line, then runs typed commands from stdin.
namespace PhoneStandIn
{
    using System;
    using System.IO;

    internal static class Program
    {
        /// <summary>
        /// How long the phone waits for the PC to be found and the pairing to be accepted
        /// </summary>
        private const int ConnectTimeoutMs = 5 * 60 * 1000;

        /// <summary>
        /// args[0]: advertised PC name; args[1]: data file (default phone-data.json beside the exe)
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Phone.exe \"<PC name>\" [phone-data.json]   (IAP_STANDIN_DIR as for the app)");
                return 2;
            }

            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phone-data.json");
            using (Phone phone = new Phone(dataFile, Console.Out))
            {
                if (!phone.Connect(args[0], ConnectTimeoutMs))
                {
                    return 1;
                }

                Console.WriteLine("Commands: ring <number> | hangup <number> | sms <number> <text...> | status <battery 0-100> <charging true|false> | alarm | refresh | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    phone.Execute(line);
                }
            }

            return 0;
        }
    }
}
