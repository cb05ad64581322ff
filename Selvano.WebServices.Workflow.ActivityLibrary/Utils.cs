/*
 * Extension helpers that let activities reach their services through a chain: the workflow context
 * is read from the activity's data context, the manager comes from that context, and the service
 * client and core come from the manager. Each step throws ActivityException rather than returning
 * null.
 */
using System.Activities;
using Selvano.WebServices.BaseInterface;

namespace Selvano.WebServices.Workflow.ActivityLibrary {
	static class Utils {

		public static IWorkflowContext GetWorkflowContext(this CodeActivityContext context) {
			var descriptors = context.DataContext.GetProperties();
			// The context must be exposed as a data-context property named exactly Context; a
			// missing property is reported separately from a value of the wrong type.
			var prop = descriptors["Context"];
			if (prop == null)
				throw new ActivityException("Unable to find property value for workflow context");

			var workflowContext = prop.GetValue(context.DataContext) as IWorkflowContext;
			if (workflowContext == null)
				throw new ActivityException("Workflow context could not be found");
			return workflowContext;
		}
		public static IWorkflowManager GetWorkflowManager(this CodeActivityContext context) {
			var workflowContext = context.GetWorkflowContext();
			var manager = workflowContext.GetManager();
			if (manager == null)
				throw new ActivityException("Workflow manager could not be found");
			return manager;
		}
		public static IService GetServiceClient(this CodeActivityContext context) {
			var workflowManager = context.GetWorkflowManager();
			var client = workflowManager.GetWebServiceClient();
			if (client == null)
				throw new ActivityException("Web service client could not be found");
			return client;
		}
		public static IWebServiceCore GetWebServiceCore(this CodeActivityContext context) {
			var workflowManager = context.GetWorkflowManager();
			var core = workflowManager.GetWebServiceCore();
			if (core == null)
				throw new ActivityException("Web service core could not be found");
			return core;
		}
		public static int GetUserId(this CodeActivityContext context) {
			var workflowContext = context.GetWorkflowContext();
			return workflowContext.GetUserId();
		}

		public static void AddOption(ref string options, string option) {
			// A comma is added only when options already has text: null plus "x" gives "x", and
			// "a" plus "x" gives "a,x".
			options = (string.IsNullOrEmpty(options) ? "" : options + ",") + option;
		}
	}
}
