/*
 * Runs the service operations end to end: each test creates objects through MainService and checks
 * the results by reading attributes back or by querying. xUnit builds a new class instance for
 * every test, so each Fact gets a fresh service and session. Objects live in one core shared by
 * all tests. For that reason, tests that query [PO].subobjects by name use Guid-made names that no
 * other test can produce. Every refusal surfaces as FaultException<SelvanoException>. The event
 * tests register IServiceCallback subscribers on the WebServiceCore singleton and always remove
 * them in finally, so later tests do not feed lists nobody reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Selvano.WebServices;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Constant;
using Selvano.WebServices.BaseInterface.Events;
using Selvano.WebServices.BaseInterface.Objects;
using Xunit;

namespace Selvano.Tests
{
    /// <summary>
    /// The service operations through MainService, Query.Manager and WasCoreInterface against the core stand-in.
    /// </summary>
    public class CoreServiceTests
    {
        private readonly MainService service = new MainService();
        /// <summary>
        /// Signing in with no arguments gives a session whose user id is 1, which the first test
        /// asserts through WasCoreInterface.
        /// </summary>
        private readonly string session = Core.SignIn();

        /// <summary>
        /// Creates an object in product PO with no options and returns its id; parents is a
        /// comma-separated id list, and empty means no parent.
        /// </summary>
        private string Create(string name, string parents = "", string[][] attributes = null, string type = "item")
        {
            return service.CreateObject(session, "PO", type, name, parents, attributes, "");
        }

        private string Attribute(string id, string attribute)
        {
            return service.GetAttributeAsString(session, id, attribute, "");
        }

        [Fact]
        public void SignInChecksThePasswordAndTheLicenceIsRefused()
        {
            // Two sign-ins must yield different session ids.
            Assert.NotEqual(Core.SignIn(), Core.SignIn());
            // A known user with a wrong password and an unknown user are both refused, the first
            // with the exact message "Authentication failed".
            Assert.Equal("Authentication failed", Assert.Throws<FaultException<SelvanoException>>(() => Core.SignIn("alice", "wrong")).Message);
            Assert.Throws<FaultException<SelvanoException>>(() => Core.SignIn("nobody", "secret"));
            Assert.Equal("", new MainService().AuthenticateAndCheckLicense("alice", "secret", 1));
            // The PowerPoint feature is not licensed for this session; PowerPointTests relies on
            // this to check that the service refuses those operations.
            Assert.False(service.CheckLicense(FeatureLicense.PowerPointGenerator));
            Assert.Equal(1, WasCoreInterface.GetUserIdForSessionId(session));
        }

        [Fact]
        public void ObjectsAreCreatedCopiedAndDeleted()
        {
            string parent = Create("parent", "", new[] { new[] { "colour", "red" } });
            string child = Create("child", parent);
            Assert.Equal("red", Attribute(parent, "colour"));
            // The creator attribute records the signed-in user, UM.0.1.
            Assert.Equal("UM.0.1", Attribute(parent, "creator"));

            // The copy keeps name and colour, gains the extra size attribute, and with
            // Recursive=true brings a copy of the child along, as the subobject query of the copy
            // shows.
            string copy = service.CreateCopy(session, parent, "", new[] { new[] { "size", "9" } }, "Recursive=true");
            Assert.NotEqual(parent, copy);
            Assert.Equal(new[] { "parent", "red", "9" }, new[] { "name", "colour", "size" }.Select(a => Attribute(copy, a)));
            Assert.Equal(new[] { "child" }, service.QueryObjectIds(session, "[" + copy + "].subobjects", "", "", "").Select(id => Attribute(id, "name")));

            // Without Recursive only the parent goes: reading it then faults, while its child
            // stays readable.
            service.DeleteObject(session, parent, "");
            Assert.Throws<FaultException<SelvanoException>>(() => Attribute(parent, "name"));
            Assert.Equal("child", Attribute(child, "name"));
            // The recursive delete removes the copy's child as well, so exactly one object named
            // "child" remains in PO.
            service.DeleteObject(session, copy, "Recursive=true");
            Assert.Equal(new[] { child }, service.QueryObjectIds(session, "[PO].subobjects", "name=\"child\"", "", ""));
            // Deleting an id that is already gone is refused.
            Assert.Throws<FaultException<SelvanoException>>(() => service.DeleteObject(session, copy, ""));
        }

        [Fact]
        public void AttributesAreSetAndReadSingleAndAsDictionary()
        {
            string id = Create("attributes");
            service.SetAttribute(session, id, "status", "open", "");
            service.SetAttributes(session, id, new[] { new[] { "owner", "alice" }, new[] { "name", "renamed" } }, "");
            Assert.Equal("open", Attribute(id, "status"));
            // The attribute list may be separated by commas or spaces. An attribute that was never
            // set, such as missing, is left out of the dictionary rather than given an empty
            // value.
            var values = service.GetAttributesAsStringDictionary(session, id, "name, owner status missing", "").ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal(new Dictionary<string, string> { { "name", "renamed" }, { "owner", "alice" }, { "status", "open" } }, values);
            // A row holding only a name and no value is refused.
            Assert.Throws<FaultException<SelvanoException>>(() => service.SetAttributes(session, id, new[] { new[] { "owner" } }, ""));
        }

        [Fact]
        public void ReferencesAreAddedAndRemoved()
        {
            string id = Create("referrer"), a = Create("a"), b = Create("b");
            // References go in as a comma-separated id list. Adding a again at 268 does not
            // duplicate it, so the value stays "a,b" in insertion order.
            service.AddReference(session, id, "links", a + "," + b, "");
            service.AddReference(session, id, "links", a, "");
            Assert.Equal(a + "," + b, Attribute(id, "links"));
            service.RemoveReference(session, id, "links", a, "");
            Assert.Equal(b, Attribute(id, "links"));
            // A reference to an object that does not exist is refused.
            Assert.Throws<FaultException<SelvanoException>>(() => service.AddReference(session, id, "links", "PO.0.999999", ""));
        }

        [Fact]
        public void BinaryDataIsStoredAndRead()
        {
            string id = Create("file");
            service.SetBinaryData(session, id, "document", new BinaryData(new byte[] { 1, 0, 2 }, "a.bin", "application/x-test"), "");
            BinaryData data = service.GetBinaryData(session, id, "document", "");
            Assert.Equal(new byte[] { 1, 0, 2 }, data.Content);
            Assert.Equal("a.bin", data.FileName);
            Assert.Equal("application/x-test", data.MimeType);
            // An attribute never written reads as empty content, not as a fault.
            Assert.Empty(service.GetBinaryData(session, id, "slideshow", "").Content);
        }

        [Fact]
        public void QueriesChainFunctionsNamedSetsSetOperationsCriteriaAndSort()
        {
            // Tree: root holds b and c, and a sits under b. Because [root].subobjects returns a as
            // well, the query descends through all levels.
            string root = Create("query root");
            string b = Create("b", root, new[] { new[] { "kind", "x" } });
            string a = Create("a", b, new[] { new[] { "kind", "x" } });
            string c = Create("c", root, new[] { new[] { "kind", "y" } });

            Assert.Equal(new[] { a, b }, service.QueryObjectIds(session, "[" + root + "].subobjects", "kind=\"x\"", "name", ""));
            Assert.Equal(new[] { b }, service.QueryObjectIds(session, "[" + root + "].subobjects", "kind=\"x\" AND name=\"b\"", "", ""));
            // With name DESC the order is c, b, a, the reverse of sorting by name.
            Assert.Equal(new[] { c, b, a }, service.QueryObjectIds(session, "[" + root + "].subobjects", "", "name DESC", ""));
            // Statements are separated by semicolons and the last one is the result: $all starts
            // as {a, b, c} and -= removes a and b, leaving c.
            Assert.Equal(new[] { c }, service.QueryObjectIds(session, "$all = [" + root + "].subobjects; $all -= [" + a + "," + b + "]; $all", "", "", ""));
            // Here |= unions and &= intersects: {b} with c added gives {b, c}, and intersecting
            // with root's subobjects keeps both; sorting by name then puts b first.
            Assert.Equal(new[] { b, c }, service.QueryObjectIds(session, "$s = [" + b + "]; $s |= [" + c + "]; $s &= [" + root + "].subobjects; $s", "", "name", ""));

            // The attribute list decides which properties each result object carries and in which
            // order: name, then kind.
            ResultSet result = service.QueryObjects(session, "[" + root + "].subobjects", "kind=\"y\"", "", "name, kind", "");
            ResultObject only = Assert.IsType<ResultObject>(Assert.Single(result.ChildElements));
            Assert.Equal(c, only.Id);
            Assert.Equal(new[] { "name=c", "kind=y" }, only.ChildElements.OfType<Property>().Select(p => p.Name + "=" + p.Value));
            Assert.Equal(1, result.TotalResults);

            string xml = service.QueryObjectsAsXml(session, "[" + c + "]", "", "", "name", "");
            // Normalises line endings so that output using either \n or \r\n compares equal:
            // "\r\n" first becomes "\r\r\n" and then "\r\n" again, while a bare "\n" becomes
            // "\r\n".
            Assert.Equal("<ResultSetHierarchy totalResultsReturned=\"1\" totalResults=\"1\" firstIndex=\"0\" maxCount=\"1\">\r\n  <object id=\"" + c + "\">\r\n    <name value=\"c\" />\r\n  </object>\r\n</ResultSetHierarchy>", xml.Replace("\n", "\r\n").Replace("\r\r", "\r"));
            // The two-argument IService overload resolves [UM].currentuser to the signed-in user.
            Assert.Equal("UM.0.1", ((IService)service).QueryObjects(session, "[UM].currentuser").ChildElements.OfType<ResultObject>().Single().Id);
            // A function name the query language does not know is refused.
            Assert.Throws<FaultException<SelvanoException>>(() => service.QueryObjectIds(session, "[" + root + "].nosuchfunction", "", "", ""));
        }

        [Fact]
        public void FirstSortKeyDecidesAndLaterKeysBreakItsTies()
        {
            string parent = Create("tasks");
            string one = Create("Task one", parent, new[] { new[] { "Status", "open" } }, "task");
            string two = Create("Task two", parent, new[] { new[] { "Status", "closed" } }, "task");
            string three = Create("Task three", parent, new[] { new[] { "Status", "open" } }, "task");
            // Status sorts ascending, so closed comes before open. The two open tasks tie and name
            // decides, and "Task one" sorts before "Task three". With Status desc the open pair
            // comes first, and name still sorts ascending within it.
            Assert.Equal(new[] { two, one, three }, service.QueryObjectIds(session, "[" + parent + "].subobjects", "type=\"task\"", "Status, name", ""));
            Assert.Equal(new[] { one, three, two }, service.QueryObjectIds(session, "[" + parent + "].subobjects", "type=\"task\"", "Status desc, name", ""));
        }

        [Fact]
        public void GraphIsAPictureThatGrowsWithSubobjectsAndPortalUrlNamesTheView()
        {
            string id = Create("graph");
            Create("one", id);
            Create("two", id);
            // The graph comes back as PNG bytes. With two subobjects the picture is 140 pixels
            // wide.
            BinaryData graph = service.GetGraph(session, id, "Navigator=off");
            Assert.Equal("image/png", graph.MimeType);
            using (var picture = new Bitmap(new MemoryStream(graph.Content)))
                Assert.Equal(140, picture.Width);
            // The portal URL carries the object id and the view name as query parameters.
            Assert.Equal("http://localhost/portal?id=" + id + "&view=summary", service.GetPortalUrl(session, id, "summary", ""));
        }

        [Fact]
        public void UnknownOperationIsRefused()
        {
            string id = Create("operated");
            var fault = Assert.Throws<FaultException<SelvanoException>>(() => service.PerformObjectOperation(session, id, "explode", ""));
            Assert.Contains("Unknown operation explode", fault.Message);
        }

        [Fact]
        public void ScorecardValuesAreSetForModelAndMeasure()
        {
            // A Guid makes the model name unique, because SetSCMeasureValuesForModel finds the
            // model by name.
            string model = service.CreateObject(session, "SC", "model", "Budget " + Guid.NewGuid(), "", null, "");
            // Each row for the model at 354 is, in order: measure symbol, scorecard symbol,
            // series, date and value. M1 and S1 match the symbols given here.
            string measure = service.CreateObject(session, "SC", "measure", "Sales", model, new[] { new[] { "scorecardsymbol", "S1" }, new[] { "measuresymbol", "M1" } }, "");
            string level = service.CreateObject(session, "SC", "periodlevel", "Months", measure, null, "");
            // The period's date must equal the date in a value row; that is how each row finds its
            // period.
            string period = service.CreateObject(session, "SC", "period", "January", level, new[] { new[] { "date", "2026-01-01 00" } }, "");
            string modelName = Attribute(model, "name");

            // Rows for a measure drop the two symbols and start with the series.
            service.SetSCMeasureValuesForModel(session, modelName, new[] { new[] { "M1", "S1", "actual", "2026-01-01 00", "42" } }, "");
            service.SetSCMeasureValuesForMeasure(session, measure, new[] { new[] { "plan", "2026-01-01 00", "40" } }, "");
            // A value is read through the measure.value attribute with series and period
            // parameters.
            Assert.Equal("42", Attribute(measure, "measure.value(series=\"actual\", period=\"" + period + "\")"));
            Assert.Equal("40", Attribute(measure, "measure.value(series=\"plan\", period=\"" + period + "\")"));

            Assert.Contains("Unable to find model", Assert.Throws<FaultException<SelvanoException>>(() => service.SetSCMeasureValuesForModel(session, "no model", new[] { new[] { "M1", "S1", "actual", "2026-01-01 00", "1" } }, "")).Message);
            // This date matches no period under the measure, so the row is refused with "Unable to
            // find period".
            Assert.Contains("Unable to find period", Assert.Throws<FaultException<SelvanoException>>(() => service.SetSCMeasureValuesForMeasure(session, measure, new[] { new[] { "plan", "2027-01-01 00", "1" } }, "")).Message);
        }

        [Fact]
        public void AccessLevelIsSetAndRemoved()
        {
            string id = Create("guarded");
            service.SetAccessLevel(session, id, "UM.0.2", AccessLevel.Modify, false, "");
            // EnumAsNumber=1 reads the access level as its number, so Modify reads as "2".
            Assert.Equal("2", service.GetAttributeAsString(session, id, "AccessLevel(userids=\"UM.0.2\")", "EnumAsNumber=1"));
            // Passing true removes the entry, after which the user reads as NoAccess.
            service.SetAccessLevel(session, id, "UM.0.2", AccessLevel.Modify, true, "");
            Assert.Equal("NoAccess", Attribute(id, "AccessLevel(userids=\"UM.0.2\")"));
            Assert.Equal("3", service.GetAttributeAsString(session, "UM", "AccessLevel", "EnumAsNumber=1"));
        }

        [Fact]
        public void FailedWriteInsideATransactionLeavesNothingBehind()
        {
            string name = "half made " + Guid.NewGuid();
            // The second row has a name but no value, so it fails after the colour row was
            // accepted. The query then shows that the failed create left no object behind.
            Assert.Throws<FaultException<SelvanoException>>(() => Create(name, "", new[] { new[] { "colour", "red" }, new[] { "broken" } }));
            Assert.Empty(service.QueryObjectIds(session, "[PO].subobjects", "name=\"" + name + "\"", "", ""));
        }

        [Fact]
        public void UnexpectedErrorIsLoggedOnceAndExpectedFaultsAreNot()
        {
            // Counts log entries by their tab-delimited ExceptionHandlers marker. Splitting on it
            // gives n+1 pieces for n markers, hence the minus one.
            Func<int> entries = () => Core.Log.Split(new[] { "\tExceptionHandlers\t" }, StringSplitOptions.None).Length - 1;
            int before = entries();
            string name = "null row " + Guid.NewGuid();
            // A null attribute row raises a NullReferenceException inside the service. It is still
            // returned as a fault, it leaves no object, and it adds exactly one log entry.
            Assert.Throws<FaultException<SelvanoException>>(() => Create(name, "", new[] { new[] { "colour", "red" }, null }));
            Assert.Empty(service.QueryObjectIds(session, "[PO].subobjects", "name=\"" + name + "\"", "", ""));
            Assert.Equal(before + 1, entries());
            Assert.Contains("NullReferenceException", Core.Log.Substring(Core.Log.LastIndexOf("\tExceptionHandlers\t")));
            // A wrong password is an expected fault and must not add a log entry.
            Assert.Throws<FaultException<SelvanoException>>(() => Core.SignIn("alice", "wrong"));
            Assert.Equal(before + 1, entries());
        }

        /// <summary>
        /// Collects events that may arrive on other threads. Each callback adds under the lock and
        /// pulses, and WaitFor re-checks its condition after every wake. Monitor.Wait returns false
        /// when 10 seconds pass without a pulse, which fails the test with "no event" instead of
        /// hanging.
        /// </summary>
        private class Subscriber : IServiceCallback
        {
            public readonly List<ObjectsChangedEvent> Objects = new List<ObjectsChangedEvent>();
            public readonly List<AttributeValueChangedEvent> Values = new List<AttributeValueChangedEvent>();
            public void OnObjectsChangedEvent(ObjectsChangedEvent data) { lock (this) { Objects.Add(data); Monitor.PulseAll(this); } }
            public void OnAttributeValueChangedEvent(AttributeValueChangedEvent data) { lock (this) { Values.Add(data); Monitor.PulseAll(this); } }
            public void WaitFor(Func<bool> done) { lock (this) while (!done()) Assert.True(Monitor.Wait(this, 10000), "no event"); }
        }

        [Fact]
        public void CommittedChangesReachSubscribers()
        {
            var subscriber = new Subscriber();
            WebServiceCore.Instance.AddEventSubscriber(subscriber);
            try
            {
                string id = Create("watched");
                // The Origin option must come back as the Origin of the change event.
                service.SetAttribute(session, id, "colour", "blue", "Origin=PO.0.77");
                // Events arrive asynchronously, so the test waits until both the change of id and
                // the "blue" value have been seen.
                subscriber.WaitFor(() => subscriber.Objects.Any(e => e.ChangedObjects.Any(o => o.ToString() == id)) && subscriber.Values.Any(v => v.NewValue == "blue"));
                var created = subscriber.Objects.First(e => e.CreatedObjects.Any(o => o.ToString() == id));
                Assert.Equal(1, created.UserId.Id);
                // CreatedObjectTypes runs parallel to CreatedObjects. The type id at the created
                // object's index names the type "item".
                Assert.Equal("item", Attribute(created.CreatedObjectTypes[Array.FindIndex(created.CreatedObjects, o => o.ToString() == id)].ToString(), "name"));
                Assert.Equal("PO.0.77", subscriber.Objects.First(e => e.ChangedObjects.Any(o => o.ToString() == id)).Origin);
                var value = subscriber.Values.First(v => v.NewValue == "blue");
                // The original value is empty because colour had never been set on this object.
                Assert.Equal(new object[] { id, "", "colour" }, new object[] { value.ObjectId.ToString(), value.OriginalValue, value.ValueChangeEventName });
            }
            finally
            {
                WebServiceCore.Instance.RemoveEventSubscriber(subscriber);
            }
        }

        [Fact]
        public void SubscribersComingAndGoingWhileEventsAreSentStopNoEvent()
        {
            // Two hundred subscribers each must receive all 100 events while another thread keeps
            // adding and removing one more subscriber. Changing the subscriber list during
            // delivery must neither drop events nor stop the sending.
            var subscribers = Enumerable.Range(0, 200).Select(i => new Subscriber()).ToList();
            subscribers.ForEach(WebServiceCore.Instance.AddEventSubscriber);
            bool sending = true;
            var toggling = new Thread(() => { var extra = new Subscriber(); while (sending) { WebServiceCore.Instance.AddEventSubscriber(extra); WebServiceCore.Instance.RemoveEventSubscriber(extra); } });
            toggling.Start();
            try
            {
                for (int i = 0; i < 100; i++)
                    CoreService.TriggerOnObjectsChanged(1, "", ProductId.PO, 0, 0, new int[0], new int[0], new int[0], new int[0]);
                foreach (var subscriber in subscribers)
                    subscriber.WaitFor(() => subscriber.Objects.Count == 100);
            }
            finally
            {
                // Stop the toggling thread and wait for it before removing the subscribers, so the
                // extra one is not left registered.
                sending = false;
                toggling.Join();
                subscribers.ForEach(WebServiceCore.Instance.RemoveEventSubscriber);
            }
        }
    }
}
