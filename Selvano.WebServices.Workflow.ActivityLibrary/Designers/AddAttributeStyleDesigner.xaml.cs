/*
 * Code-behind for the designer that AddAttributeStyle names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for AddAttributeStyleDesigner.xaml
    public partial class AddAttributeStyleDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public AddAttributeStyleDesigner()
        {
            InitializeComponent();
        }
    }
}
