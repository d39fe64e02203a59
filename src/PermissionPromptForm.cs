/*
 * Asks whether one origin may print and returns Yes for always, Ignore for once, or No for block;
 * Escape blocks.
 */
using System.Drawing;
using System.Windows.Forms;

public class PermissionPromptForm : Form
{
    private string origin;
    private Label lblAlert;
    private Button btnAlways;
    private Button btnOnce;
    private Button btnBlock;

    public PermissionPromptForm(string origin)
    {
        this.origin = origin;
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        this.Text = "Security Alert - BillBook Printer Helper";
        this.Size = new Size(460, 240);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        
        // Professional light theme background
        this.BackColor = Color.White;
        this.ShowInTaskbar = true;

        // Alert Text
        this.lblAlert = new Label();
        this.lblAlert.Text = "An external website is requesting access to print to your local printers:\n\nWebsite: " + origin + "\n\nDo you want to allow this website to use your printers?";
        this.lblAlert.Font = new Font("Segoe UI", 9.5f);
        this.lblAlert.Location = new Point(20, 20);
        this.lblAlert.Size = new Size(400, 100);
        this.lblAlert.ForeColor = Color.FromArgb(50, 50, 50);
        this.Controls.Add(this.lblAlert);

        // Buttons
        this.btnAlways = new Button();
        this.btnAlways.Text = "Always Allow";
        this.btnAlways.DialogResult = DialogResult.Yes;
        this.btnAlways.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        this.btnAlways.Location = new Point(20, 140);
        this.btnAlways.Size = new Size(120, 35);
        this.btnAlways.BackColor = Color.FromArgb(76, 175, 80);
        this.btnAlways.ForeColor = Color.White;
        this.btnAlways.FlatStyle = FlatStyle.Flat;
        this.btnAlways.FlatAppearance.BorderSize = 0;
        this.Controls.Add(this.btnAlways);

        this.btnOnce = new Button();
        this.btnOnce.Text = "Allow Once";
        this.btnOnce.DialogResult = DialogResult.Ignore;
        this.btnOnce.Font = new Font("Segoe UI", 9f);
        this.btnOnce.Location = new Point(160, 140);
        this.btnOnce.Size = new Size(120, 35);
        this.btnOnce.BackColor = Color.FromArgb(243, 239, 230);
        this.btnOnce.ForeColor = Color.FromArgb(25, 25, 25);
        this.btnOnce.FlatStyle = FlatStyle.Flat;
        this.btnOnce.FlatAppearance.BorderColor = Color.FromArgb(188, 182, 166);
        this.Controls.Add(this.btnOnce);

        this.btnBlock = new Button();
        this.btnBlock.Text = "Block Website";
        this.btnBlock.DialogResult = DialogResult.No;
        this.btnBlock.Font = new Font("Segoe UI", 9f);
        this.btnBlock.Location = new Point(300, 140);
        this.btnBlock.Size = new Size(120, 35);
        this.btnBlock.BackColor = Color.FromArgb(201, 75, 75);
        this.btnBlock.ForeColor = Color.White;
        this.btnBlock.FlatStyle = FlatStyle.Flat;
        this.btnBlock.FlatAppearance.BorderSize = 0;
        this.Controls.Add(this.btnBlock);

        this.AcceptButton = btnOnce;
        this.CancelButton = btnBlock;
    }
}
