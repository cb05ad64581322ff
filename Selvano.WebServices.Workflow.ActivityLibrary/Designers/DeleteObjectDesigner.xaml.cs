/*
 * Code-behind for the designer that DeleteObject names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for DeleteObjectDesigner.xaml
    public partial class DeleteObjectDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public DeleteObjectDesigner()
        {
            InitializeComponent();
        }
    }
}
