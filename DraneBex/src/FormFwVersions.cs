using System.Windows.Forms;

namespace DraneBex
{
    /// <summary>
    /// Shows the firmware versions pulled from a scanner, its picture and address, and its battery
    /// level where the scanner gives one.
    /// </summary>
    public partial class FormFwVersions : Form
    {
        public FormFwVersions()
        {
            InitializeComponent();
        }
    }
}
