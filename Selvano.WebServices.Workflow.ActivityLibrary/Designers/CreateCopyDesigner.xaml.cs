/*
 * Code-behind for the designer that CreateCopy names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for CreateCopyDesigner.xaml
    public partial class CreateCopyDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public CreateCopyDesigner()
        {
            InitializeComponent();
        }
    }
}
