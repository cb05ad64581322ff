/*
 * Code-behind for the designer that GetBinaryData names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for GetBinaryDataDesigner.xaml
    public partial class GetBinaryDataDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public GetBinaryDataDesigner()
        {
            InitializeComponent();
        }
    }
}
