/*
 * Shows the allowed and blocked website origins held in BillbookPrintHelper's shared static
 * collections. Removing an allowed origin moves it to the blocked list, and unblocking removes an
 * origin entirely. Each change edits the collections, saves them with SaveOriginSettings, and then
 * calls LoadLists to rebuild both list boxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class AllowedWebsitesForm : Form
{
    private TabControl tabs;
    private TabPage tabAllowed;
    private TabPage tabBlocked;
    private ListBox lstAllowed;
    private ListBox lstBlocked;
    private Button btnRemoveAllowed;
    private Button btnRemoveBlocked;
    private Button btnClose;

    public AllowedWebsitesForm()
    {
        InitializeComponent();
        LoadLists();
    }

    private void InitializeComponent()
    {
        this.Text = "Manage Allowed Websites - BillBook Printer Helper";
        this.Size = new Size(520, 420);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        
        // Professional light theme background
        this.BackColor = Color.White;

        // Tab Control
        this.tabs = new TabControl();
        this.tabs.Location = new Point(15, 15);
        this.tabs.Size = new Size(470, 290);
        this.tabs.Font = new Font("Segoe UI", 9f);
        this.Controls.Add(this.tabs);

        // Allowed Tab
        this.tabAllowed = new TabPage("Allowed Websites");
        this.tabAllowed.BackColor = Color.White;
        this.tabs.TabPages.Add(this.tabAllowed);

        this.lstAllowed = new ListBox();
        this.lstAllowed.Location = new Point(15, 15);
        this.lstAllowed.Size = new Size(430, 200);
        this.lstAllowed.Font = new Font("Segoe UI", 9.5f);
        this.tabAllowed.Controls.Add(this.lstAllowed);

        this.btnRemoveAllowed = new Button();
        this.btnRemoveAllowed.Text = "Remove / Block";
        this.btnRemoveAllowed.Font = new Font("Segoe UI", 9f);
        this.btnRemoveAllowed.Location = new Point(15, 225);
        this.btnRemoveAllowed.Size = new Size(150, 30);
        this.btnRemoveAllowed.Click += new EventHandler(this.OnRemoveAllowed);
        this.tabAllowed.Controls.Add(this.btnRemoveAllowed);

        // Blocked Tab
        this.tabBlocked = new TabPage("Blocked Websites");
        this.tabBlocked.BackColor = Color.White;
        this.tabs.TabPages.Add(this.tabBlocked);

        this.lstBlocked = new ListBox();
        this.lstBlocked.Location = new Point(15, 15);
        this.lstBlocked.Size = new Size(430, 200);
        this.lstBlocked.Font = new Font("Segoe UI", 9.5f);
        this.tabBlocked.Controls.Add(this.lstBlocked);

        this.btnRemoveBlocked = new Button();
        this.btnRemoveBlocked.Text = "Unblock / Remove";
        this.btnRemoveBlocked.Font = new Font("Segoe UI", 9f);
        this.btnRemoveBlocked.Location = new Point(15, 225);
        this.btnRemoveBlocked.Size = new Size(150, 30);
        this.btnRemoveBlocked.Click += new EventHandler(this.OnRemoveBlocked);
        this.tabBlocked.Controls.Add(this.btnRemoveBlocked);

        // Close Button
        this.btnClose = new Button();
        this.btnClose.Text = "Close";
        this.btnClose.Font = new Font("Segoe UI", 9f);
        this.btnClose.Location = new Point(385, 325);
        this.btnClose.Size = new Size(100, 35);
        this.btnClose.Click += (s, e) => this.Close();
        this.Controls.Add(this.btnClose);
    }

    /// <summary>
    /// The handlers save before calling this because it runs LoadOriginSettings before reading the
    /// collections.
    /// </summary>
    private void LoadLists()
    {
        this.lstAllowed.Items.Clear();
        this.lstBlocked.Items.Clear();
        BillbookPrintHelper.LoadOriginSettings();
        foreach (string o in BillbookPrintHelper.allowedOrigins) this.lstAllowed.Items.Add(o);
        foreach (string o in BillbookPrintHelper.blockedOrigins) this.lstBlocked.Items.Add(o);
    }

    private void OnRemoveAllowed(object sender, EventArgs e)
    {
        if (this.lstAllowed.SelectedItem != null)
        {
            string selected = this.lstAllowed.SelectedItem.ToString();
            BillbookPrintHelper.allowedOrigins.Remove(selected);
            // Without this check, an origin already in the blocked list would be added a second
            // time.
            if (!BillbookPrintHelper.blockedOrigins.Contains(selected))
            {
                BillbookPrintHelper.blockedOrigins.Add(selected);
            }
            BillbookPrintHelper.SaveOriginSettings();
            LoadLists();
        }
    }

    private void OnRemoveBlocked(object sender, EventArgs e)
    {
        if (this.lstBlocked.SelectedItem != null)
        {
            string selected = this.lstBlocked.SelectedItem.ToString();
            // An unblocked origin is not returned to the allowed list, so it is left in neither
            // list.
            BillbookPrintHelper.blockedOrigins.Remove(selected);
            BillbookPrintHelper.SaveOriginSettings();
            LoadLists();
        }
    }
}
