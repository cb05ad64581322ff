/*
 * Code-behind for the designer that SetBinaryData names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for SetBinaryDataDesigner.xaml
    public partial class SetBinaryDataDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public SetBinaryDataDesigner()
        {
            InitializeComponent();
        }
    }
}
