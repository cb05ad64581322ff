/*
 * Code-behind for the designer that WriteLogEntry names in its Designer attribute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Activities.Presentation.Model;
using System.Activities;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Designers
{
    // Interaction logic for WriteLogEntryDesigner.xaml
    public partial class WriteLogEntryDesigner
    {
        /// <summary>
        /// InitializeComponent loads the matching XAML layout.
        /// </summary>
        public WriteLogEntryDesigner()
        {
            InitializeComponent();
        }
    }
}
