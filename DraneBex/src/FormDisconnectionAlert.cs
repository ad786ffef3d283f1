using System.Windows.Forms;

namespace DraneBex
{
    /// <summary>
    /// Tells the user that the link to a scanner was lost.
    /// </summary>
    public partial class FormDisconnectionAlert : Form
    {
        public FormDisconnectionAlert()
        {
            InitializeComponent();
        }
    }
}
