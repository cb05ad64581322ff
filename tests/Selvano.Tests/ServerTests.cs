/*
 * Runs end-to-end checks against the already started service, the way outside callers reach it. It
 * covers a SOAP client over BasicHttpBinding, raw multipart uploads and GET downloads on the REST
 * endpoint, and NetTcp duplex clients that collect ObjectsChangedEvent callbacks in a thread-safe
 * queue. Other checks read Core.Log: the script's messages, and whether callback handling logged a
 * failure. Objects created by other tests can raise events at the same moment, so the duplex
 * checks skip events until one names the object they created.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selvano.WebServices;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Events;
using Xunit;

namespace Selvano.Tests
{
    /// <summary>
    /// The started service from outside: a SOAP client, HTTP GET and POST on the REST endpoint, a NetTcp duplex client,
    /// and the script that ScriptManager runs.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// Base address shared by the SOAP endpoint (soap) and the REST endpoint (rest/...); the
        /// duplex endpoint uses NetTcp on port 8734 instead.
        /// </summary>
        private const string Http = "http://127.0.0.1:8733/Selvano/";

        public ServerTests()
        {
            // xUnit builds a new instance for every test, so this call runs before each test; its
            // return value is not used here.
            Core.SignIn();
        }

        private static IService SoapClient()
        {
            // The received-message limit is 1 << 26 = 67,108,864 bytes. The channel is never
            // closed.
            return new ChannelFactory<IService>(new BasicHttpBinding { MaxReceivedMessageSize = 1 << 26 }, Http + "soap").CreateChannel();
        }

        [Fact]
        public void SoapClientSignsInCreatesAndSetsAttributes()
        {
            IService client = SoapClient();
            string session = client.Authenticate("alice", "secret");
            // The attribute argument is an array of name/value pairs, so colour=green is set while
            // the object is created; size is then set by a separate call.
            string id = client.CreateObject(session, "PO", "item", "soap made", "", new[] { new[] { "colour", "green" } }, "");
            client.SetAttribute(session, id, "size", "7", "");
            Assert.Equal("green", client.GetAttributeAsString(session, id, "colour", ""));
            Assert.Equal("7", client.GetAttributeAsString(session, id, "size", ""));
            // A wrong password must come back as a typed SOAP fault, not as a plain communication
            // error.
            Assert.Throws<FaultException<SelvanoException>>(() => client.Authenticate("alice", "wrong"));
        }

        [Fact]
        public void RestUploadAndDownloadOfABinaryAttribute()
        {
            IService client = SoapClient();
            string session = client.Authenticate("alice", "secret");
            string id = client.CreateObject(session, "PO", "item", "rest", "", null, "");
            // Reused for both uploads. The download URL below takes a single objectId instead of
            // objectIds.
            string query = "?sessionId=" + session + "&objectIds=" + id + "&attribute=document&options=";
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=XyZ";
                string upload = "--XyZ\r\nContent-Disposition: form-data; name=\"f\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\nhello rest\r\n--XyZ--\r\n";
                // The upload part carries a filename and Content-Type: text/plain. The reply body
                // is the serialized string result, which is why the test only checks for an
                // opening string element.
                Assert.Contains("<string", Encoding.UTF8.GetString(web.UploadData(Http + "rest/SetBinaryDataAsStream" + query, Encoding.UTF8.GetBytes(upload))));
                Assert.Equal("hello rest", web.DownloadString(Http + "rest/GetBinaryDataAsStream?sessionId=" + session + "&objectId=" + id + "&attribute=document&options="));
                // The download must return the MIME type stored from the uploaded part, not a
                // generic binary type.
                Assert.Equal("text/plain", web.ResponseHeaders[HttpResponseHeader.ContentType]);

                // Set again so that the second upload states the same boundary as its body.
                web.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=XyZ";
                string noFile = "--XyZ\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nplain\r\n--XyZ--\r\n";
                // Here the only part has no filename. UploadData still returns normally, so the
                // refusal arrives as text in the response body rather than as an HTTP error.
                Assert.Contains("No file uploaded", Encoding.UTF8.GetString(web.UploadData(Http + "rest/SetBinaryDataAsStream" + query, Encoding.UTF8.GetBytes(noFile))));
            }
        }

        /// <summary>
        /// Callbacks are not marshalled to a synchronization context and may run concurrently.
        /// BlockingCollection makes the concurrent adds safe and lets the test block on TryTake
        /// with a timeout.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class Events : IServiceCallback
        {
            public readonly BlockingCollection<ObjectsChangedEvent> Changes = new BlockingCollection<ObjectsChangedEvent>();
            public void OnObjectsChangedEvent(ObjectsChangedEvent data) { Changes.Add(data); }
            /// <summary>
            /// Attribute events are ignored; these tests only watch object creation.
            /// </summary>
            public void OnAttributeValueChangedEvent(AttributeValueChangedEvent data) { }
        }

        [Fact]
        public void DuplexClientReceivesObjectsChangedAfterCreate()
        {
            var events = new Events();
            var factory = new DuplexChannelFactory<IDuplexService>(new InstanceContext(events), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:8734/Selvano/duplex");
            IDuplexService client = factory.CreateChannel();
            try
            {
                string session = client.Authenticate("alice", "secret");
                string id = client.CreateObject(session, "PO", "item", "duplex", "", null, "");
                ObjectsChangedEvent change;
                // Earlier or unrelated change events may already be queued, so events are taken
                // until one lists the new id. Each wait is capped at 10 seconds and fails the test
                // if nothing arrives.
                do
                    Assert.True(events.Changes.TryTake(out change, 10000), "no event");
                while (!change.CreatedObjects.Any(o => o.ToString() == id));
                client.LogOff(session);
            }
            finally
            {
                // Abort rather than Close, so that cleanup never blocks or throws on a faulted
                // channel.
                factory.Abort();
            }
        }

        [Fact]
        public void DuplexSubscribersThatLogOffOrCloseAreDroppedAndFaultsReachTheCall()
        {
            // Only log text written after this point is checked, so failures logged by earlier
            // tests do not count here.
            int logged = Core.Log.Length;
            Events staying = new Events(), leaving = new Events(), closing = new Events();
            var factories = new[] { staying, leaving, closing }.Select(events => new DuplexChannelFactory<IDuplexService>(new InstanceContext(events),
                new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(20) }, "net.tcp://127.0.0.1:8734/Selvano/duplex")).ToArray();
            try
            {
                IDuplexService stay = factories[0].CreateChannel(), leave = factories[1].CreateChannel(), close = factories[2].CreateChannel();
                string session = stay.Authenticate("alice", "secret");
                // This subscriber signs in and logs off straight away, so it should be dropped
                // from event delivery.
                leave.LogOff(leave.Authenticate("alice", "secret"));
                close.Authenticate("alice", "secret");
                // Closing the factory drops the third client's connection without logging off; the
                // server must cope with that when it next sends events.
                factories[2].Close();

                string id = stay.CreateObject(session, "PO", "item", "after log off", "", null, "");
                ObjectsChangedEvent change;
                do
                    Assert.True(staying.Changes.TryTake(out change, 10000), "no event");
                while (!change.CreatedObjects.Any(o => o.ToString() == id));
                // Gives the server time to send any late event to the client that logged off, so
                // the check after it can fail if one was sent.
                Thread.Sleep(1000);
                Assert.DoesNotContain(leaving.Changes, e => e.CreatedObjects.Any(o => o.ToString() == id));
                // No callback failure may be logged, not even for the closed client.
                Assert.DoesNotContain("HandleCallbackException", Core.Log.Substring(logged));

                // After the other subscribers are dropped, the remaining duplex channel must still
                // carry faults and normal calls.
                Assert.Equal("Authentication failed", Assert.Throws<FaultException<SelvanoException>>(() => stay.Authenticate("alice", "wrong")).Message);
                Assert.Equal("after log off", stay.GetAttributeAsString(session, id, "name", ""));
                stay.LogOff(session);
            }
            finally
            {
                foreach (var factory in factories)
                    factory.Abort();
            }
        }

        [Fact]
        public void AnotherHostThatClosesLeavesTheCoreToTheHostsStillOpen()
        {
            IService client = SoapClient();
            string session = client.Authenticate("alice", "secret");
            string id = client.CreateObject(session, "PO", "item", "made before", "", null, "");
            ServiceHostBase other = new MainServiceFactory().CreateServiceHost("", new Uri[0]);
            // The new host's default endpoints are cleared, so it does not try to listen on the
            // running host's addresses; it listens only on a free port.
            other.Description.Endpoints.Clear();
            ((ServiceHost)other).AddServiceEndpoint(typeof(IService), new BasicHttpBinding(), "http://127.0.0.1:" + Core.FreePort() + "/other");
            other.Open();
            // Mono may wait out the whole close timeout for the listener.
            other.Close(TimeSpan.FromSeconds(1));
            // Opening and closing a second host must leave the object created through the first
            // host readable.
            Assert.Equal("made before", client.GetAttributeAsString(session, id, "name", ""));
        }

        private static void WaitForLog(string text)
        {
            // Polls at most 100 times, every 100 ms, so about 10 seconds; the assertion after the
            // loop reports the log if the text never appears.
            for (int i = 0; i < 100 && !Core.Log.Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Core.Log);
        }

        [Fact]
        public void ScriptRunsOnObjectEvents()
        {
            // The script must already have been loaded when the service started, before this test
            // made any object.
            Assert.Contains("Script initialized.", Core.Log);
            var service = new MainService();
            string session = Core.SignIn();
            string id = service.CreateObject(session, "PO", "item", "scripted", "", null, "");
            service.SetAttribute(session, id, "colour", "blue", "");
            service.DeleteObject(session, id, "");
            // Each message is awaited separately, so this checks that the messages appear, not
            // their order.
            WaitForLog("Object created: " + id);
            WaitForLog("Attribute colour of " + id + " changed to blue");
            WaitForLog("Object changed: " + id);
            WaitForLog("Object deleted: " + id);
        }

        [Fact]
        public void ScriptManagerSendsMailThroughTheConfiguredServer()
        {
            // The mail receiver is started before sending, so the message cannot arrive before
            // anything is listening.
            Task<string> received = Core.ReceiveMail();
            Assert.True(ScriptManager.Instance.SendMail("bob@localhost", "Status report", "All is well."));
            Assert.True(received.Wait(10000));
            Assert.Contains("Subject: Status report", received.Result);
            Assert.Contains("All is well.", received.Result);
            // The sender address comes from the mail settings, since SendMail is not given one.
            Assert.Contains("service@localhost", received.Result);
        }
    }
}
