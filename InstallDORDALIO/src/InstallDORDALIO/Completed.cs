/*
 * Final installer dialog: exit code "0" or "3010" shows the translated success text, any other
 * code shows the translated error text plus the code, and Close closes the form.
 */
using System;
using System.Windows.Forms;

namespace InstallDORDALIO
{
    public partial class Completed : Form
    {
        public Completed(string exitCode)
        {
            InitializeComponent();
            if (exitCode == "0" || exitCode == "3010")
            {
                lblInstall.Text = Program.InstallUtilities.getResourceTranslation("Instal_End");
            }
            else
            {
                lblInstall.Text = Program.InstallUtilities.getResourceTranslation("Install_error") + ": " + exitCode;
            }
            btnClose.Text = Program.InstallUtilities.getResourceTranslation("Install_Close");
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

    }
}
