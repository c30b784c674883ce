using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace AlnoVan.PageMethods.Addin
{
	/// <summary>
	/// The about dialog that the PageMethods command shows: the product name, the add-in's version
	/// and an OK button.
	/// </summary>
	public class FrmAbout : Form
	{
		public FrmAbout()
		{
			Label lblProduct = new Label();
			lblProduct.Text = "AlnoVan PageMethods";
			lblProduct.Font = new Font(Font, FontStyle.Bold);
			lblProduct.SetBounds(12, 12, 260, 20);

			Label lblVersion = new Label();
			lblVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
			lblVersion.SetBounds(12, 36, 260, 20);

			Button btnOk = new Button();
			btnOk.Text = "OK";
			btnOk.DialogResult = DialogResult.OK;
			btnOk.SetBounds(197, 64, 75, 23);

			Text = "About PageMethods";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(284, 99);
			AcceptButton = btnOk;
			Controls.AddRange(new Control[] { lblProduct, lblVersion, btnOk });
		}
	}
}
