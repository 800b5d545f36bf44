/*
 * Tests ServiceCommunicator against the "IXVEVO LaserJet Service.exe" program from the test output
 * folder, with two loopback HTTP listeners as its printers. ServiceFixture writes their host:port
 * lines to devices.txt in a fresh temporary folder, which becomes the service's working directory.
 * It starts the process with standard input redirected and waits for its pid file before taking
 * the one ServiceCommunicator instance that every test of the class shares. Tests raise device
 * events and stop the service by writing lines to that input. Order matters: DeclarationOrderer
 * sorts the tests so the enumeration test, which drops the first device and stops the second, runs
 * after the tests that use them, and the test that stops the service runs last.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ServiceCommunicationObjects;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace HPServiceCommunicator.Tests
{
    /// <summary>
    /// A device on a loopback address: answers every request with its method, path and body, and the path as
    /// Location; /missing is 404
    /// </summary>
    public class Device
    {
        public readonly string Line;
        private readonly HttpListener _listener = new HttpListener();

        public Device(string host, string mac)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Line = host + ":" + port + mac;
            _listener.Prefixes.Add("http://" + host + ":" + port + "/");
            _listener.Start();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // The echo is "METHOD path body", so a GET of /a with no body gives "GET /a "
                    // with a trailing space, which the tests compare against.
                    byte[] answer = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                    // Only /missing gets 404; every other path gets 200, and each answer carries
                    // its path as the Location header.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    context.Response.AddHeader("Location", context.Request.Url.AbsolutePath);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public void Stop()
        {
            // Closing the listener makes the blocked GetContext throw, which ends Serve; the
            // enumeration test relies on this to make the second device unreachable.
            _listener.Close();
        }
    }

    /// <summary>
    /// The stand-in service, started in its own folder with two devices, and the client connected to it
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A new GUID folder per fixture keeps each run's devices.txt apart from the others.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly Device First = new Device("127.0.0.1", "");
        public readonly Device Second = new Device("127.0.0.2", ",AA:BB:CC:DD:EE:02");
        public readonly Process Service;
        public readonly ServiceCommunicator Communicator;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            // First is written before Second, and the device-list test expects the service to list
            // them in that order.
            File.WriteAllLines(Path.Combine(Folder, "devices.txt"), new string[] { First.Line, Second.Line });
            // This is the same folder and program name that ServiceController.Start uses, so the
            // communicator finds this process already running.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IXVEVO LaserJet Service.exe"));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.WorkingDirectory = Folder;
            Service = Process.Start(info);
            string pidFile = Path.Combine(Path.GetTempPath(), "IXVEVO LaserJet Service.pid");
            // Waits up to 300 × 100 ms = 30 s for the pid file to hold this process's id, so a
            // file left by an earlier run is not taken as readiness; the service writes it only
            // after publishing its remoting object. On timeout the loop simply ends.
            for (int i = 0; i < 300 && !(File.Exists(pidFile) && File.ReadAllText(pidFile).Trim() == Service.Id.ToString()); i++)
            {
                Thread.Sleep(100);
            }
            Communicator = ServiceCommunicator.Instance();
        }

        public PRINTER_INFORMATION_TRANSPORT_STRUCT[] Devices()
        {
            ArrayList devices = null;
            // ReturnListOfDevices fills the ref list; a null list is read as no devices.
            Communicator.ReturnListOfDevices(ref devices);
            return devices == null ? new PRINTER_INFORMATION_TRANSPORT_STRUCT[0] : devices.Cast<PRINTER_INFORMATION_TRANSPORT_STRUCT>().ToArray();
        }

        public string GuidOf(Device device)
        {
            // A device is matched by the host:port part of its line, before any comma; Single
            // throws when no device matches, for example for First after the enumeration test has
            // dropped its line.
            return Devices().Single(d => device.Line.Split(',')[0] == d.Address + ":" + d.dwPortNum).GUID;
        }

        public void Dispose()
        {
            // If the last test has already stopped the service, nothing is written; otherwise
            // "stop" ends its input loop, waiting at most 10 s.
            if (!Service.HasExited)
            {
                Service.StandardInput.WriteLine("stop");
                Service.WaitForExit(10000);
            }
            First.Stop();
            Second.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Runs a class's tests in the order they are written, so that the service closes last
    /// </summary>
    public class DeclarationOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Test cases are ordered by their methods' metadata tokens.
            return testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }

    /// <summary>
    /// Each job of ServiceCommunicator, as a program uses it, against the stand-in service
    /// </summary>
    [TestCaseOrderer("HPServiceCommunicator.Tests.DeclarationOrderer", "ServiceCommunicator.Tests")]
    public class ServiceCommunicatorTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// How long a test waits for a callback from the service before failing.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly ServiceFixture _service;
        private readonly ServiceCommunicator _communicator;

        /// <summary>
        /// Through IClassFixture, all tests of this class share one fixture, so one service process
        /// and one communicator.
        /// </summary>
        public ServiceCommunicatorTests(ServiceFixture service)
        {
            _service = service;
            _communicator = service.Communicator;
        }

        private static string Text(DeviceResponse response)
        {
            return Encoding.UTF8.GetString(response.ResponseBuffer);
        }

        [Fact]
        public void ConnectsOnceAndKeepsTheInstance()
        {
            Assert.NotNull(_communicator);
            // Instance must return the same object it returned in the fixture.
            Assert.Same(_communicator, ServiceCommunicator.Instance());
        }

        [Fact]
        public void ListsTheServicesDevices()
        {
            PRINTER_INFORMATION_TRANSPORT_STRUCT[] devices = _service.Devices();

            Assert.Equal(new string[] { "127.0.0.1", "127.0.0.2" }, devices.Select(d => d.Address));
            // Connected is true because the service's probe opens a TCP connection to each running
            // listener.
            Assert.All(devices, d => Assert.True(d.Connected));
            Assert.Equal("AA:BB:CC:DD:EE:02", devices[1].MacAddress);
        }

        [Fact]
        public void GetReturnsTheContentAndAnErrorStatus()
        {
            string guid = _service.GuidOf(_service.First);
            DeviceResponse response = null;

            Assert.True(_communicator.HttpGetRequest(guid, new DeviceRequest("/DevMgmt/ProductConfigDyn.xml", null, null), ref response));
            Assert.Equal(DeviceResponse.ResponseCodeEnum.OK200, response.ResponseCode);
            Assert.Equal("GET /DevMgmt/ProductConfigDyn.xml ", Text(response));

            // A 404 still returns true, because the service passes on the error response with its
            // status; only an unknown or unreachable device gives false.
            Assert.True(_communicator.HttpGetRequest(guid, new DeviceRequest("/missing", null, null, 5000), ref response));
            Assert.Equal(DeviceResponse.ResponseCodeEnum.NotFound404, response.ResponseCode);

            // A random GUID names no device, so the request fails.
            Assert.False(_communicator.HttpGetRequest(Guid.NewGuid().ToString(), new DeviceRequest("/", null, null), ref response));
        }

        [Fact]
        public void MultipleGetAnswersInTheRequestsOrder()
        {
            ArrayList requests = new ArrayList { new DeviceRequest("/a", null, null), new DeviceRequest("/missing", null, null), new DeviceRequest("/c", null, null) };
            ArrayList responses = null;

            // The overall result is true even though /missing answers 404, because each single
            // request still got an answer.
            Assert.True(_communicator.HttpMultipleGetRequests(_service.GuidOf(_service.Second), requests, ref responses));
            Assert.Equal(new string[] { "GET /a ", "GET /missing ", "GET /c " }, responses.Cast<DeviceResponse>().Select(Text));
            Assert.Equal(DeviceResponse.ResponseCodeEnum.NotFound404, ((DeviceResponse)responses[1]).ResponseCode);
        }

        [Fact]
        public void PostPutAndDeleteSendTheBodyAndReturnTheLocation()
        {
            string guid = _service.GuidOf(_service.First);
            DeviceResponse response = null;

            Assert.True(_communicator.HttpPostRequest(guid, new DeviceRequest("/jobs", "<job/>", null), ref response));
            Assert.Equal("POST /jobs <job/>", Text(response));
            // Location comes from the device's Location header, which echoes the request path.
            Assert.Equal("/jobs", response.Location);

            Assert.True(_communicator.HttpPutRequest(guid, new DeviceRequest("/jobs/1", "<state/>", null), ref response));
            Assert.Equal("PUT /jobs/1 <state/>", Text(response));

            Assert.True(_communicator.HttpDeleteRequest(guid, new DeviceRequest("/jobs/1", null, null), ref response));
            Assert.Equal("DELETE /jobs/1 ", Text(response));
            Assert.Equal("/jobs/1", response.Location);
        }

        [Fact]
        public void GetHttpDeviceFindsADeviceByEachAddress()
        {
            string second = _service.GuidOf(_service.Second);
            string guid = null;

            // The port name is "IP_" followed by the host, as the service builds it.
            Assert.True(_communicator.GetHttpDevice("IP_127.0.0.2", ServiceCommunicator.ConnectionMethod.CONNECTIONMETHOD_PORTNAME, ref guid));
            Assert.Equal(second, guid);
            guid = null;
            Assert.True(_communicator.GetHttpDevice("127.0.0.2", ServiceCommunicator.ConnectionMethod.CONNECTIONMETHOD_IPADDRESS, ref guid));
            Assert.Equal(second, guid);
            guid = null;
            // The test expects a lowercase MAC to find the device listed with the uppercase MAC
            // from devices.txt.
            Assert.True(_communicator.GetHttpDevice("aa:bb:cc:dd:ee:02", ServiceCommunicator.ConnectionMethod.CONNECTIONMETHOD_MACADDRESS, ref guid));
            Assert.Equal(second, guid);

            guid = "unchanged";
            // An unmatched address gives false and must leave the ref value as it was.
            Assert.False(_communicator.GetHttpDevice("127.0.0.9", ServiceCommunicator.ConnectionMethod.CONNECTIONMETHOD_IPADDRESS, ref guid));
            Assert.Equal("unchanged", guid);
        }

        [Fact]
        public void DeviceEventsReachTheSubscriberForItsTypesOnly()
        {
            string guid = _service.GuidOf(_service.First);
            BlockingCollection<ServiceCommunicator.EventTypes> received = new BlockingCollection<ServiceCommunicator.EventTypes>();
            ServiceCommunicator.EventTypes type;

            Assert.True(_communicator.SubscribeToEvents(guid, new[] { ServiceCommunicator.EventTypes.JobEvent, ServiceCommunicator.EventTypes.PowerUpEvent }, packet => { received.Add(packet.EventType); return true; }));
            // A second subscription for the same device is expected to fail.
            Assert.False(_communicator.SubscribeToEvents(guid, new[] { ServiceCommunicator.EventTypes.ScanButtonEvent }, packet => true));

            // ScanButtonEvent is not among the subscribed types, so the first event received must
            // be the JobEvent that follows it.
            _service.Service.StandardInput.WriteLine("event " + guid + " ScanButtonEvent /scan Scan");
            _service.Service.StandardInput.WriteLine("event " + guid + " JobEvent /jobs/1 Job");
            Assert.True(received.TryTake(out type, Wait));
            Assert.Equal(ServiceCommunicator.EventTypes.JobEvent, type);

            // With true as the last argument the listed types are taken out of the subscription,
            // so the next JobEvent is not delivered and PowerUpEvent is the first to arrive.
            Assert.True(_communicator.UpdateEventSubscription(guid, new[] { ServiceCommunicator.EventTypes.JobEvent }, true));
            _service.Service.StandardInput.WriteLine("event " + guid + " JobEvent /jobs/2 Job");
            _service.Service.StandardInput.WriteLine("event " + guid + " PowerUpEvent /power Power");
            Assert.True(received.TryTake(out type, Wait));
            Assert.Equal(ServiceCommunicator.EventTypes.PowerUpEvent, type);

            Assert.True(_communicator.RemoveEventSubscription(guid));
            _service.Service.StandardInput.WriteLine("event " + guid + " PowerUpEvent /power Power");
            // After unsubscribing, nothing may arrive within one second.
            Assert.False(received.TryTake(out type, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void ForcedEnumerationReportsAddedRemovedAndDisconnectedDevices()
        {
            string first = _service.GuidOf(_service.First);
            string second = _service.GuidOf(_service.Second);
            ManualResetEvent added = new ManualResetEvent(false);
            BlockingCollection<string[]> removed = new BlockingCollection<string[]>();
            BlockingCollection<string> disconnected = new BlockingCollection<string>();
            _communicator.ClientEnumerationAdditionEvent += () => added.Set();
            _communicator.ClientEnumerationRemovalEvent += guids => removed.Add(guids);
            Assert.True(_communicator.SubscribeToConnectionChangeEvents((guid, state) => disconnected.Add(guid + " " + state)));
            // A second connection-change subscription is expected to throw, and Assert.Throws
            // accepts only the exact Exception type.
            Assert.Throws<Exception>(() => _communicator.SubscribeToConnectionChangeEvents((guid, state) => { }));

            _service.Second.Stop();
            File.WriteAllLines(Path.Combine(_service.Folder, "devices.txt"), new string[] { _service.Second.Line, "127.0.0.3:9" });
            _communicator.ForceDeviceEnumerationInService();

            string[] gone;
            string change;
            Assert.True(added.WaitOne(Wait));
            Assert.True(removed.TryTake(out gone, Wait));
            Assert.Equal(new string[] { first }, gone);
            Assert.True(disconnected.TryTake(out change, Wait));
            Assert.Equal(second + " Disconnected", change);
            // Surviving devices stay ahead of added ones in the list.
            Assert.Equal(new string[] { "127.0.0.2", "127.0.0.3" }, _service.Devices().Select(d => d.Address));
        }

        [Fact]
        public void ServiceClosingRaisesSonServiceCloseEvent()
        {
            ManualResetEvent closed = new ManualResetEvent(false);
            _communicator.SonServiceCloseEvent += () => closed.Set();

            // On "stop" the service notifies every registered client that it is exiting, which the
            // communicator should report as SonServiceCloseEvent.
            _service.Service.StandardInput.WriteLine("stop");

            Assert.True(closed.WaitOne(Wait));
            Assert.True(_service.Service.WaitForExit(10000));
        }
    }
}
