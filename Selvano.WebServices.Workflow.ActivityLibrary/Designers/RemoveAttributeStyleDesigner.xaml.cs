/*
 * Code-behind of the designer attached to RemoveAttributeStyle; the constructor loads its XAML.
 */
using System.Activities.Presentation.View;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers {
	public partial class RemoveAttributeStyleDesigner {
		public RemoveAttributeStyleDesigner() {
			InitializeComponent();
		}
	}
}
