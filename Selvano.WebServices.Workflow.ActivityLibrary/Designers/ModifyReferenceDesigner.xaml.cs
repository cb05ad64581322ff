/*
 * Code-behind for the designer that ModifyReference names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for ModifyReferenceDesigner.xaml
    public partial class ModifyReferenceDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public ModifyReferenceDesigner()
        {
            InitializeComponent();
        }
    }
}
