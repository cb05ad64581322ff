/*
 * Code-behind for the designer that CreateObject names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for CreateObjectDesigner.xaml
    public partial class CreateObjectDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public CreateObjectDesigner()
        {
            InitializeComponent();
        }
    }
}
