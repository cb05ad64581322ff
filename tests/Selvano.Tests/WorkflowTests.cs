/*
 * Exercises the workflow feature end to end through the web service, the core and the shared
 * workflow manager. Most tests store a workflow object, hand it to the manager the way the core's
 * load callback would, create a ticket for a target object, and then poll the ticket's status or
 * the target's attributes until the workflow has run asynchronously. The manager is one shared
 * instance whose loaded workflows and tickets outlive each test, so symbols and types are made
 * unique per test. The last test runs the dictionary activities directly through WorkflowInvoker,
 * without the service or the manager.
 */
using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Selvano.Utils;
using Selvano.WebServices;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.WebServices.Workflow;
using Xunit;

namespace Selvano.Tests
{
    /// <summary>
    /// Workflows: refused through the service and the core without a licence; behind that check, the workflow
    /// manager that the service loaded runs stored definitions for its tickets, with the activities of its activity library.
    /// </summary>
    public class WorkflowTests
    {
        /// <summary>
        /// Every service call below goes through this instance with the session signed in below;
        /// xUnit builds a new class instance per test, so each test signs in again.
        /// </summary>
        private readonly MainService service = new MainService();
        private readonly string session = Core.SignIn();
        /// <summary>
        /// Shared across all tests, so tickets and workflows loaded by one test stay loaded for the
        /// others.
        /// </summary>
        private readonly IWorkflowManager manager = Utilities.WorkflowManagerInstance;

        /// <summary>
        /// Declares the arguments every stored definition receives; a definition is this header
        /// plus a body and a closing Activity tag, as the failing and broken definitions further
        /// down show.
        /// </summary>
        private const string Header = @"<Activity x:Class=""Test"" xmlns=""http://schemas.microsoft.com/netfx/2009/xaml/activities"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
  xmlns:scg=""clr-namespace:System.Collections.Generic;assembly=mscorlib"" xmlns:sbo=""clr-namespace:Selvano.WebServices.BaseInterface.Objects;assembly=Selvano.WebServices.BaseInterface""
  xmlns:sa=""clr-namespace:Selvano.WebServices.Workflow.ActivityLibrary.Activities;assembly=Selvano.WebServices.Workflow.ActivityLibrary""
  xmlns:sad=""clr-namespace:Selvano.WebServices.Workflow.ActivityLibrary.Activities.Dictionary;assembly=Selvano.WebServices.Workflow.ActivityLibrary"">
  <x:Members>
    <x:Property Name=""Context"" Type=""InArgument(x:Object)"" /> <x:Property Name=""TicketId"" Type=""InArgument(x:String)"" />
    <x:Property Name=""ObjectId"" Type=""InArgument(x:String)"" /> <x:Property Name=""TriggerParameter"" Type=""InArgument(x:String)"" />
    <x:Property Name=""UserId"" Type=""InArgument(x:String)"" /> <x:Property Name=""Status"" Type=""InOutArgument(scg:Dictionary(x:String, x:String))"" />
  </x:Members>";

        /// <summary>Writes the trigger to the target's "description" and marks the ticket status.</summary>
        private const string Marking = Header + @"
  <Sequence>
    <sa:SetAttributeValue ObjectId=""[ObjectId]"" Attribute=""description"" Value=""[TriggerParameter]"" />
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""CurrentStatus"" Value=""[TriggerParameter]"" />
  </Sequence>
</Activity>";

        /// <summary>Stores a workflow object and loads it into the manager from what the core holds, as the core's callback would.</summary>
        private string Workflow(string definition, string boundToTypes = "", int flags = 0, string symbol = null)
        {
            // A fresh symbol keeps repeated runs and other tests from colliding in the shared
            // manager; a caller that embeds its symbol in the definition passes it in instead.
            symbol = symbol ?? "wf" + Guid.NewGuid().ToString("N");
            // The seeded status "CurrentStatus=New;" is what definitions see as their Status
            // dictionary, which the activities test later copies onto an object and then removes.
            string id = service.CreateObject(session, "PO", "workflow", symbol, "", new[]
            {
                new[] { "symbol", symbol }, new[] { "flags", flags.ToString() }, new[] { "definition", definition },
                new[] { "boundtotypes", boundToTypes }, new[] { "status", "CurrentStatus=New;" }, new[] { "targetsettings", "" }
            }, "");
            // Reads each attribute back from the stored object instead of reusing the arguments,
            // so the manager gets exactly what the core holds; flags come back as text and are
            // parsed back to an int.
            Func<string, string> a = name => service.GetAttributeAsString(session, id, name, "");
            Assert.Equal(ErrorCode.OK, manager.OnWorkflowLoaded(new ObjectId(id).Id, a("symbol"), int.Parse(a("flags")), a("definition"), "", a("boundtotypes"), a("status"), a("targetsettings")));
            return id;
        }

        /// <summary>
        /// Creates a plain object with no attributes set, to serve as a ticket's target.
        /// </summary>
        private string Item(string name = "target", string type = "order")
        {
            return service.CreateObject(session, "PO", type, name, "", null, "");
        }

        /// <summary>
        /// Parses the ticket's stored "status" text into a dictionary, such as {CurrentStatus: New}
        /// for the seeded value.
        /// </summary>
        private Dictionary<string, string> Status(string ticket)
        {
            return service.GetAttributeAsString(session, ticket, "status", "").ToStringDictionary();
        }

        /// <summary>
        /// Polls every 50 ms for at most 200 rounds, about ten seconds, then checks the condition
        /// once more so a late success still passes; conditions with side effects run on every
        /// round.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(50);
            Assert.True(done(), "the workflow did not get there");
        }

        [Fact]
        public void WithoutLicenceTheServiceAndTheCoreRefuseWorkflows()
        {
            string workflow = service.CreateObject(session, "PO", "workflow", "stored only", "", new[] { new[] { "definition", Marking } }, "");
            // The service refuses to create a ticket, and its fault message is compared exactly.
            Assert.Equal("Workflow not licensed", Assert.Throws<FaultException<SelvanoException>>(() => service.CreateWorkflowTicket(session, Item(), workflow, "")).Message);
            // The ticket's "workflow" attribute holds only the last dot-separated part of the
            // workflow id; for an id like "PO.0.42" that is "42".
            string ticket = service.CreateObject(session, "PO", "workflowticket", "stored ticket", "", new[] { new[] { "workflow", workflow.Split('.').Last() } }, "");
            // Triggering a stored ticket fails as well; only the fault's "code 4" text is checked.
            Assert.Contains("code 4", Assert.Throws<FaultException<SelvanoException>>(() => service.PerformObjectOperation(session, ticket, "trigger", "Parameter=go")).Message);
            // The core offers its stored workflows to the manager; without a licence the callback refuses them.
            Assert.True(WasCoreInterface.InitializeSharedServices());
            // The refused workflow never reaches the manager, so it treats the workflow's id as
            // unknown.
            Assert.Contains("Invalid workflow id", Assert.Throws<WorkflowException>(() => manager.CreateWorkflowTicket(session, 0, Item(), workflow, "")).Message);
        }

        [Fact]
        public void TicketsRunTheirWorkflowWhenCreatedAndTriggered()
        {
            // Marking writes the trigger parameter to the target's description and the status, so
            // each run leaves a readable trace of its trigger.
            string workflow = Workflow(Marking), target = Item();
            string ticket = manager.CreateWorkflowTicket(session, 0, target, workflow, "");
            // Creating the ticket runs the workflow once with "ticket created" as its trigger
            // parameter, which this wait and the description check below rely on.
            WaitFor(() => Status(ticket).ContainsKey("CurrentStatus") && Status(ticket)["CurrentStatus"] == "ticket created");
            Assert.Equal("ticket created", service.GetAttributeAsString(session, target, "description", ""));
            Assert.Equal(workflow.Split('.').Last(), service.GetAttributeAsString(session, ticket, "workflow", ""));
            // With false, the lookup only finds an existing ticket for this target and workflow
            // symbol; here it must be the one just created.
            Assert.Equal(ticket, manager.GetWorkflowTicketForObject(1, target, service.GetAttributeAsString(session, workflow, "symbol", ""), false));

            // The trigger runs asynchronously; OK means only that it was accepted, so the
            // resulting description is awaited.
            Assert.Equal(ErrorCode.OK, manager.TriggerWorkflow(1, new ObjectId(ticket).Id, "approve"));
            WaitFor(() => service.GetAttributeAsString(session, target, "description", "") == "approve");
            // An unknown ticket id comes back as an error code rather than an exception.
            Assert.Equal(ErrorCode.ObjectNotFound, manager.TriggerWorkflow(1, 999999, "approve"));

            // A second ticket for the same target and workflow is refused.
            Assert.Contains("already exists", Assert.Throws<WorkflowException>(() => manager.CreateWorkflowTicket(session, 0, target, workflow, "")).Message);
            Assert.Contains("Invalid workflow id", Assert.Throws<WorkflowException>(() => manager.CreateWorkflowTicket(session, 0, target, "PO.0.999999", "")).Message);
        }

        [Fact]
        public void ObjectsOfABoundTypeGetTicketsThatFollowTheirChangesAndDeletion()
        {
            // A type of its own: a second workflow on the same objects would answer each change of the other.
            string type = "bound" + Guid.NewGuid().ToString("N");
            // The type id is read from a first object of the new type, so the workflow can be
            // bound to that type before the object that is watched is created.
            string typeId = service.GetAttributeAsString(session, Item("first", type), "typeid", "");
            // The flags value 1 is passed through unchanged with the binding.
            string workflow = Workflow(Marking, typeId, 1), symbol = service.GetAttributeAsString(session, workflow, "symbol", "");
            string target = Item("second", type);
            string ticket = null;
            // The lookup returns an empty string until the manager has made a ticket for the new
            // object; the lambda keeps the last result in ticket for the deletion check.
            WaitFor(() => (ticket = manager.GetWorkflowTicketForObject(1, target, symbol, false)) != "" && service.GetAttributeAsString(session, target, "description", "") == "target created");

            // A change to the bound object runs its ticket again, this time with "target changed"
            // as the trigger.
            service.SetAttribute(session, target, "state", "approved", "");
            WaitFor(() => service.GetAttributeAsString(session, target, "description", "") == "target changed");

            service.DeleteObject(session, target, "");
            // Deleting the target removes its ticket, which the loop detects by the ticket id
            // leaving the workflowticket query.
            WaitFor(() => !service.QueryObjectIds(session, "[PO].subobjects", "type=\"workflowticket\"", "", "").Contains(ticket));
            // An unknown symbol throws even when asked to create a missing ticket.
            Assert.Contains("Invalid workflow symbol", Assert.Throws<WorkflowException>(() => manager.GetWorkflowTicketForObject(1, target, "no such symbol", true)).Message);
        }

        [Fact]
        public void TicketsLoadedWhileAnObjectsTicketsAreTriggeredStopNoEvent()
        {
            // Tickets of a workflow that is not loaded: triggering them does nothing but go through them.
            const int target = 987654, first = 800000;
            // Loads 2000 tickets for a workflow id the manager does not hold, all on the same
            // target object.
            for (int id = first; id < first + 2000; id++)
                manager.OnWorkflowTicketLoaded(id, 999999, "PO.0." + target, "", "");
            // Remembers the log length so only entries written during this test are counted.
            int logged = Core.Log.Length;
            bool loading = true;
            // Keeps loading and unloading one more ticket for the same target on another thread
            // while the events below are handled.
            var loader = new Thread(() => { while (loading) { manager.OnWorkflowTicketLoaded(first + 2000, 999999, "PO.0." + target, "", ""); manager.OnWorkflowTicketUnloaded(first + 2000); } });
            loader.Start();
            try
            {
                // Delivers 20 change events for the target directly through the manager's callback
                // interface.
                for (int i = 0; i < 20; i++)
                    ((IServiceCallback)manager).OnObjectsChangedEvent(new Selvano.WebServices.BaseInterface.Events.ObjectsChangedEvent(1, "", ProductId.PO, 0, 0, null, null, new[] { target }, null));
                // Counts occurrences by splitting on the text: "xAyAz" split on "A" gives three
                // parts, two occurrences.
                Func<string, int> count = text => Core.Log.Substring(logged).Split(new[] { text }, StringSplitOptions.None).Length - 1;
                // The wait ends once 20 entries of either kind are logged; the next line then
                // requires that none of them is a Manager.OnObjectsChangedEvent entry.
                WaitFor(() => count("Manager.HandleObjectsChangedEvent\tExited") + count("Manager.OnObjectsChangedEvent") >= 20);
                Assert.Equal(0, count("Manager.OnObjectsChangedEvent"));
            }
            finally
            {
                // Stops the loader and joins it before cleanup, so it cannot load its ticket again
                // after the loop below unloads it.
                loading = false;
                loader.Join();
                // The bound is inclusive so the loader's extra ticket is unloaded too.
                for (int id = first; id <= first + 2000; id++)
                    manager.OnWorkflowTicketUnloaded(id);
            }
        }

        [Fact]
        public void StylesForAttributesAreKeptInTheTicketsTargetSettings()
        {
            // An empty definition is enough here, since styles only need a ticket to exist.
            string ticket = manager.CreateWorkflowTicket(session, 0, Item(), Workflow(""), "");
            manager.AddStyleForAttribute(1, ticket, "state", "highlight");
            manager.AddStyleForAttribute(1, ticket, "owner", "highlight");
            // A second style for "state" is appended after "highlight" rather than replacing it.
            manager.AddStyleForAttribute(1, ticket, "state", "bold");
            // Removing only the "owner" pairing leaves both "state" styles in place.
            manager.RemoveStyleForAttribute(1, ticket, "owner", "highlight");
            Assert.Equal(new[] { "highlight", "bold" }, manager.GetActiveStylesForAttribute(ticket, "state").ToArray());
            // Settings are stored as style=attribute pairs in the order they were added, each
            // ending in a semicolon.
            Assert.Equal("highlight=state;bold=state;", service.GetAttributeAsString(session, ticket, "targetsettings", ""));
            // A malformed ticket id throws, and so does a well-formed id with no ticket behind it.
            Assert.Contains("Invalid workflow ticket id", Assert.Throws<WorkflowException>(() => manager.AddStyleForAttribute(1, "nonsense", "state", "bold")).Message);
            Assert.Throws<WorkflowException>(() => manager.GetActiveStylesForAttribute("PO.0.999999", "state"));
        }

        [Fact]
        public void FailingActivityAndDefinitionThatDoesNotLoadAreWrittenToTheStatus()
        {
            // Asks for an operation the service does not know, so the single activity fails at run
            // time.
            string failing = Header + @"<sa:PerformObjectOperation ObjectId=""[ObjectId]"" Operation=""explode"" /></Activity>";
            string ticket = manager.CreateWorkflowTicket(session, 0, Item(), Workflow(failing), "");
            WaitFor(() => Status(ticket).ContainsKey("ErrorMessage"));
            Assert.Contains("Unknown operation explode", Status(ticket)["ErrorMessage"]);
            // The status records the full type name of the exception that stopped the workflow,
            // next to its message.
            Assert.Equal(typeof(FaultException<SelvanoException>).FullName, Status(ticket)["ErrorType"]);

            // A definition naming an activity that does not exist still yields a ticket; the load
            // failure appears in its status instead.
            string broken = manager.CreateWorkflowTicket(session, 0, Item(), Workflow(Header + "<sa:NoSuchActivity /></Activity>"), "");
            WaitFor(() => Status(broken).ContainsKey("ErrorType"));
            Assert.Contains("NoSuchActivity", Status(broken)["ErrorMessage"]);
        }

        [Fact]
        public void ActivitiesMakeTheirCallsInsideADefinition()
        {
            string target = Item("activity target");
            // Gives the target a file that the definition copies onto the object it creates.
            service.SetBinaryData(session, target, "document", new BinaryData(new byte[] { 7, 8 }, "d.bin", "application/x-test"), "");
            string definition = Header + @"
  <Sequence>
    <Sequence.Variables>
      <Variable x:TypeArguments=""x:String"" Name=""made"" /> <Variable x:TypeArguments=""x:String"" Name=""copy"" />
      <Variable x:TypeArguments=""x:String"" Name=""text"" /> <Variable x:TypeArguments=""x:String"" Name=""ticket"" />
      <Variable x:TypeArguments=""scg:IDictionary(x:String, x:String)"" Name=""values"" />
      <Variable x:TypeArguments=""scg:ICollection(x:String)"" Name=""users"" /> <Variable x:TypeArguments=""scg:ICollection(x:String)"" Name=""styles"" />
      <Variable x:TypeArguments=""sbo:BinaryData"" Name=""file"" /> <Variable x:TypeArguments=""x:Boolean"" Name=""sent"" />
    </Sequence.Variables>
    <sa:CreateObject NamespaceId=""PO"" TypeName=""item"" Name=""made by workflow"" Result=""[made]"" />
    <sa:SetAttributeValue ObjectId=""[made]"" Attribute=""colour"" Value=""red"" />
    <sa:SetAttributeValues ObjectId=""[made]"" Values=""[Status]"" />
    <sa:GetAttributeValue ObjectId=""[made]"" Attribute=""colour"" Result=""[text]"" />
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""colour"" Value=""[text]"" />
    <sa:GetAttributeValues ObjectId=""[made]"" Attributes=""name,colour"" Result=""[values]"" />
    <sad:FindInDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[values]"" Key=""name"" FoundItem=""[text]"" />
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""name"" Value=""[text]"" />
    <sa:CreateCopy ObjectId=""[made]"" Result=""[copy]"" />
    <sa:QueryObjectIds Query=""[UM].currentuser"" Result=""[users]"" />
    <sa:ModifyReference ObjectId=""[made]"" ReferenceAttribute=""owners"" TargetObjectIds=""[users]"" AddReference=""True"" />
    <sa:GetBinaryData ObjectId=""[ObjectId]"" Attribute=""document"" Result=""[file]"" />
    <sa:SetBinaryData ObjectId=""[made]"" Attribute=""file"" Value=""[file]"" />
    <sa:GetPortalUrl ObjectId=""[made]"" ViewName=""summary"" Result=""[text]"" />
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""url"" Value=""[text]"" />
    <sa:DeleteObject ObjectId=""[copy]"" />
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""copy"" Value=""[copy]"" />
    <sa:GetWorkflowTicketForObject ObjectId=""[ObjectId]"" WorkflowSymbol=""SYMBOL"" CreateIfNotFound=""False"" Result=""[ticket]"" />
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""ticket"" Value=""[ticket]"" />
    <sa:AddAttributeStyle TicketId=""[TicketId]"" Attribute=""state"" StyleName=""highlight"" />
    <sa:AddAttributeStyle TicketId=""[TicketId]"" Attribute=""state"" StyleName=""bold"" />
    <sa:RemoveAttributeStyle TicketId=""[TicketId]"" Attribute=""state"" StyleName=""bold"" />
    <sa:GetActiveAttributeStyles TicketId=""[TicketId]"" Attribute=""state"" Result=""[styles]"" />
    <sa:WriteLogEntry Module=""test"" Message=""activity workflow ran"" EntryType=""Information"" />
    <sa:SendEmail From=""workflow@localhost"" To=""bob@localhost"" Subject=""From a workflow"" Body=""[ObjectId]"" Result=""[sent]"" />
    <sad:RemoveFromDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""CurrentStatus"" />
  </Sequence>
</Activity>";
            // The mail receiver is started before the workflow runs, so the SendEmail step is
            // caught.
            var mail = Core.ReceiveMail();
            string symbol = "activities" + Guid.NewGuid().ToString("N");
            // The symbol is placed in the definition so its ticket lookup finds the ticket that is
            // running it.
            string workflow = Workflow(definition.Replace("SYMBOL", symbol), symbol: symbol);
            string ticket = manager.CreateWorkflowTicket(session, 0, target, workflow, "");
            WaitFor(() => Status(ticket).ContainsKey("url"));

            Dictionary<string, string> status = Status(ticket);
            // If several objects match, the last id returned is taken as the one this run made.
            string made = service.QueryObjectIds(session, "[PO].subobjects", "name=\"made by workflow\" AND colour=\"red\"", "", "").Last();
            // CurrentStatus is absent because the definition's last step removes it; copy and
            // ticket are the ids the definition stored.
            Assert.Equal(new Dictionary<string, string> { { "colour", "red" }, { "name", "made by workflow" }, { "url", "http://localhost/portal?id=" + made + "&view=summary" }, { "copy", status["copy"] }, { "ticket", ticket } }, status);
            // SetAttributeValues copied the seeded status, CurrentStatus=New, onto the made
            // object.
            Assert.Equal("New", service.GetAttributeAsString(session, made, "currentstatus", ""));
            // The owners reference holds the id the currentuser query returned.
            Assert.Equal("UM.0.3", service.GetAttributeAsString(session, made, "owners", ""));
            Assert.Equal(new byte[] { 7, 8 }, service.GetBinaryData(session, made, "file", "").Content);
            // The copy was deleted inside the definition, so reading it faults.
            Assert.Throws<FaultException<SelvanoException>>(() => service.GetAttributeAsString(session, status["copy"], "name", ""));
            // "bold" was added and removed again, leaving only "highlight".
            Assert.Equal("highlight=state;", service.GetAttributeAsString(session, ticket, "targetsettings", ""));
            Assert.Contains("activity workflow ran", Core.Log);
            // Waits at most ten seconds for the mail.
            Assert.True(mail.Wait(10000));
            Assert.Contains("Subject: From a workflow", mail.Result);
        }

        [Fact]
        public void DictionaryActivitiesReturnTheirResults()
        {
            // Loaded straight from XAML and run in process, so no ticket, manager or service is
            // involved.
            Activity workflow = ActivityXamlServices.Load(new StringReader(@"<Activity x:Class=""Dictionaries"" xmlns=""http://schemas.microsoft.com/netfx/2009/xaml/activities"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
  xmlns:scg=""clr-namespace:System.Collections.Generic;assembly=mscorlib""
  xmlns:sad=""clr-namespace:Selvano.WebServices.Workflow.ActivityLibrary.Activities.Dictionary;assembly=Selvano.WebServices.Workflow.ActivityLibrary"">
  <x:Members>
    <x:Property Name=""Status"" Type=""InOutArgument(scg:Dictionary(x:String, x:String))"" /> <x:Property Name=""Found"" Type=""OutArgument(x:String)"" />
    <x:Property Name=""Exists"" Type=""OutArgument(x:Boolean)"" /> <x:Property Name=""Removed"" Type=""OutArgument(x:Boolean)"" /> <x:Property Name=""Missing"" Type=""OutArgument(x:Boolean)"" />
  </x:Members>
  <Sequence>
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""a"" Value=""1"" />
    <sad:ExistsInDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""a"" Result=""[Exists]"" />
    <sad:FindInDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""a"" FoundItem=""[Found]"" />
    <sad:RemoveFromDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""a"" Result=""[Removed]"" />
    <sad:FindInDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""a"" Result=""[Missing]"" />
    <sad:SetToDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" Key=""b"" Value=""2"" />
    <sad:ClearDictionary x:TypeArguments=""x:String, x:String"" Dictionary=""[Status]"" />
  </Sequence>
</Activity>"));
            // The "old" entry checks that ClearDictionary removes entries it did not add.
            var status = new Dictionary<string, string> { { "old", "x" } };
            IDictionary<string, object> outputs = WorkflowInvoker.Invoke(workflow, new Dictionary<string, object> { { "Status", status } });
            // Missing is false because FindInDictionary runs after "a" was removed.
            Assert.Equal(new object[] { "1", true, true, false }, new[] { outputs["Found"], outputs["Exists"], outputs["Removed"], outputs["Missing"] });
            Assert.Empty(status);
            // The in-out argument returns the caller's own dictionary object, which the activities
            // changed in place.
            Assert.Same(status, outputs["Status"]);
            // Found is an out argument, so WorkflowInvoker rejects a value supplied for it as
            // input.
            Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(workflow, new Dictionary<string, object> { { "Found", "x" } }));
        }
    }
}
