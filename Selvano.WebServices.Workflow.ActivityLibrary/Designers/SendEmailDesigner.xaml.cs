/*
 * Code-behind of a designer view; the constructor loads its XAML.
 */
using System.Activities.Presentation.View;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers {
	public partial class SendEmailDesigner {
		public SendEmailDesigner() {
			InitializeComponent();
		}
	}
}
