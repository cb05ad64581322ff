/*
 * Thrown by Utils when a workflow context, manager, client or core is missing.
 */
using System;

namespace Selvano.WebServices.Workflow.ActivityLibrary {
	class ActivityException : Exception {
		public ActivityException(string message)
			: base(message) {
		}
	}
}
