/*
 * Code-behind for the designer that GetPortalUrl names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for GetPortalUrlDesigner.xaml
    public partial class GetPortalUrlDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public GetPortalUrlDesigner()
        {
            InitializeComponent();
        }
    }
}
