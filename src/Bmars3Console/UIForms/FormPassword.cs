using System.Windows.Forms;

namespace Bmars3Console.UIForms
{
    /// <summary>
    /// Asks for the admin password; the caller reads EnteredWord after DialogResult.OK and checks it.
    /// </summary>
    public partial class FormPassword : Form
    {
        public FormPassword()
        {
            InitializeComponent();
        }

        public string EnteredWord
        {
            get { return txtPassword.Text; }
        }
    }
}
