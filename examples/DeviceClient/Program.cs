/*
 * Gets the communicator, lists its devices, and for each device prints its id, address and
 * connection state, then sends a GET for the path in the first argument and prints the status and
 * body. Exit code 1 means no communicator was obtained; it is 0 otherwise, even when every request
 * fails.
 */
using System;
using System.Collections;
using System.Text;
using HPServiceCommunicator;
using ServiceCommunicationObjects;

namespace DeviceClient
{
    /// <summary>
    /// The flow of ServiceCommunicator's class comment: connect, list the devices, and GET the URI given as
    /// the first argument from each of them
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            ServiceCommunicator communicator = ServiceCommunicator.Instance();
            if (communicator == null)
            {
                Console.WriteLine("The IXVEVO LaserJet Service could not be reached.");
                return 1;
            }

            ArrayList devices = null;
            // A false result from the listing is not treated as an error, so the program exits
            // with code 0.
            if (!communicator.ReturnListOfDevices(ref devices))
            {
                Console.WriteLine("The service lists no devices.");
                return 0;
            }

            foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in devices)
            {
                Console.WriteLine("{0} {1} {2}", device.GUID, device.Address, device.Connected ? "Connected" : "Disconnected");
                DeviceResponse response = null;
                // The path defaults to "/" when no argument is given, and the same path goes to
                // every device.
                if (communicator.HttpGetRequest(device.GUID, new DeviceRequest(args.Length > 0 ? args[0] : "/", null, null), ref response))
                {
                    Console.WriteLine(response.ResponseCode);
                    Console.WriteLine(Encoding.UTF8.GetString(response.ResponseBuffer));
                }
                else
                {
                    // A null response is reported as an unknown device; otherwise its response
                    // code is printed.
                    Console.WriteLine("No answer: " + (response == null ? "unknown device" : response.ResponseCode.ToString()));
                }
            }
            return 0;
        }
    }
}
