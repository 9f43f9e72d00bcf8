/*
 * Dialog that either logs a user in with a name and password or registers a license key, picked by
 * whichever tab is selected. The constructor fills the read-only machine ID and the current
 * license from AppContext and LicenseContext. A view of 1 or 2 removes one tab so that only one
 * path is offered. On OK, the selected tab's fields are trimmed, checked for blanks and copied
 * into UserContext or LicenseContext. The dialog returns OK only when UILogin or RegisterWithUI
 * reports success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Gallefen.Apps.Management.Views
{
	public class AuthorizeView : Form
	{
		private IContainer components = null;

		private TabControl tabControl1;

		private TabPage tabUSER;

		private TabPage tabKEY;

		private Button btnOK;

		private Button btnCancel;

		private TextBox txtPassword;

		private TextBox txtUsername;

		private Label label2;

		private Label label1;

		private Label label3;

		private CheckBox ckbAutoLogin;

		private LinkLabel llab_reg;

		private TextBox txtLicense;

		private TextBox txtMachineID;

		private Label label4;

		private LinkLabel llab_buy;

		public AuthorizeView(string appName, int view)
		{
			this.InitializeComponent();
            // The designer title is only a suffix, so the application name is put in front of it.
            this.Text = string.Concat(appName, this.Text);
            this.txtMachineID.Text = AppContext.MachineID;
            this.txtLicense.Text = LicenseContext.License;
            // Any view value other than 1 or 2 keeps both tabs.
            if (view == 1)
            {
                this.tabControl1.TabPages.Remove(this.tabKEY);
            }
            if (view == 2)
            {
                this.tabControl1.TabPages.Remove(this.tabUSER);
            }
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
            base.Close();
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
            // Every tab other than tabUSER takes the license path, so once a tab is removed the
            // remaining one decides the branch.
            if (this.tabControl1.SelectedTab == this.tabUSER)
            {
                if (this.txtUsername.Text.Trim() == "")
                {
                    // A blank field shows a message and returns, leaving the form open.
                    this.ShowMessage("请输入用户名！");
                    return;
                }
                if (this.txtPassword.Text.Trim() == "")
                {
                    this.ShowMessage("请输入密码！");
                    return;
                }
                // The password is trimmed like the user name, so leading and trailing spaces are
                // never sent.
                UserContext.Username = this.txtUsername.Text.Trim();
                UserContext.Password = this.txtPassword.Text.Trim();
                UserContext.IsAutoCache = this.ckbAutoLogin.Checked;
                // A false result leaves DialogResult unset, so the form stays open for another
                // try.
                if (UserContext.UILogin(true))
                {
                    base.DialogResult = DialogResult.OK;
                    return;
                }
            }
            else
            {
                if (this.txtLicense.Text.Trim() == "")
                {
                    this.ShowMessage("请输入注册码！");
                    return;
                }
                LicenseContext.License = this.txtLicense.Text.Trim();
                if (LicenseContext.RegisterWithUI(true))
                {
                    // Setting DialogResult on a modal form closes it and returns OK to the caller.
                    base.DialogResult = DialogResult.OK;
                }
            }
		}

		private void llab_reg_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			AppContext.OpenUrl("http://i.vendor.example/register.aspx");
		}

		private void llab_buy_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
            // The current AppCode is added as a query parameter.
            AppContext.OpenUrl("http://www.vendor.example/buy.aspx?appcode=" + AppContext.AppCode);
		}

		private void ShowMessage(string message)
		{
			// The form title is used as the message box caption.
			MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
            base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(AuthorizeView));
            this.tabControl1 = new TabControl();
            this.tabUSER = new TabPage();
            this.llab_reg = new LinkLabel();
            this.ckbAutoLogin = new CheckBox();
            this.txtPassword = new TextBox();
            this.txtUsername = new TextBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.tabKEY = new TabPage();
            this.llab_buy = new LinkLabel();
            this.txtLicense = new TextBox();
            this.txtMachineID = new TextBox();
            this.label4 = new Label();
            this.label3 = new Label();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.tabControl1.SuspendLayout();
            this.tabUSER.SuspendLayout();
            this.tabKEY.SuspendLayout();
            base.SuspendLayout();
            this.tabControl1.Controls.Add(this.tabUSER);
            this.tabControl1.Controls.Add(this.tabKEY);
            this.tabControl1.Dock = DockStyle.Top;
            this.tabControl1.Location = new Point(3, 3);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(328, 127);
            this.tabControl1.TabIndex = 0;
            this.tabUSER.Controls.Add(this.llab_reg);
            this.tabUSER.Controls.Add(this.ckbAutoLogin);
            this.tabUSER.Controls.Add(this.txtPassword);
            this.tabUSER.Controls.Add(this.txtUsername);
            this.tabUSER.Controls.Add(this.label2);
            this.tabUSER.Controls.Add(this.label1);
            this.tabUSER.Location = new Point(4, 22);
            this.tabUSER.Name = "tabUSER";
            this.tabUSER.Padding = new System.Windows.Forms.Padding(3);
            this.tabUSER.Size = new Size(320, 101);
            this.tabUSER.TabIndex = 0;
            this.tabUSER.Text = "云鹤帐号";
            this.tabUSER.UseVisualStyleBackColor = true;
            this.llab_reg.AutoSize = true;
            this.llab_reg.Location = new Point(242, 73);
            this.llab_reg.Name = "llab_reg";
            this.llab_reg.Size = new Size(55, 13);
            this.llab_reg.TabIndex = 7;
            this.llab_reg.TabStop = true;
            this.llab_reg.Text = "立即注册";
            this.llab_reg.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llab_reg_LinkClicked);
            this.ckbAutoLogin.AutoSize = true;
            this.ckbAutoLogin.Location = new Point(72, 72);
            this.ckbAutoLogin.Name = "ckbAutoLogin";
            this.ckbAutoLogin.Size = new Size(74, 17);
            this.ckbAutoLogin.TabIndex = 5;
            this.ckbAutoLogin.Text = "自动登录";
            this.ckbAutoLogin.UseVisualStyleBackColor = true;
            this.txtPassword.Location = new Point(72, 43);
            this.txtPassword.MaxLength = 16;
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new Size(225, 20);
            this.txtPassword.TabIndex = 4;
            this.txtUsername.Location = new Point(72, 14);
            this.txtUsername.MaxLength = 16;
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new Size(225, 20);
            this.txtUsername.TabIndex = 3;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(16, 46);
            this.label2.Name = "label2";
            this.label2.Size = new Size(55, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "密\u3000码：";
            this.label1.AutoSize = true;
            this.label1.Location = new Point(16, 17);
            this.label1.Name = "label1";
            this.label1.Size = new Size(55, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "用户名：";
            this.tabKEY.Controls.Add(this.llab_buy);
            this.tabKEY.Controls.Add(this.txtLicense);
            this.tabKEY.Controls.Add(this.txtMachineID);
            this.tabKEY.Controls.Add(this.label4);
            this.tabKEY.Controls.Add(this.label3);
            this.tabKEY.Location = new Point(4, 22);
            this.tabKEY.Name = "tabKEY";
            this.tabKEY.Padding = new System.Windows.Forms.Padding(3);
            this.tabKEY.Size = new Size(320, 101);
            this.tabKEY.TabIndex = 1;
            this.tabKEY.Text = "注册码用户";
            this.tabKEY.UseVisualStyleBackColor = true;
            this.llab_buy.AutoSize = true;
            this.llab_buy.Location = new Point(242, 73);
            this.llab_buy.Name = "llab_buy";
            this.llab_buy.Size = new Size(55, 13);
            this.llab_buy.TabIndex = 10;
            this.llab_buy.TabStop = true;
            this.llab_buy.Text = "立即购买";
            this.llab_buy.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llab_buy_LinkClicked);
            this.txtLicense.Location = new Point(72, 43);
            this.txtLicense.MaxLength = 17;
            this.txtLicense.Name = "txtLicense";
            this.txtLicense.Size = new Size(225, 20);
            this.txtLicense.TabIndex = 9;
            this.txtMachineID.Location = new Point(72, 14);
            this.txtMachineID.MaxLength = 32;
            this.txtMachineID.Name = "txtMachineID";
            this.txtMachineID.ReadOnly = true;
            this.txtMachineID.Size = new Size(225, 20);
            this.txtMachineID.TabIndex = 8;
            this.label4.AutoSize = true;
            this.label4.Location = new Point(16, 46);
            this.label4.Name = "label4";
            this.label4.Size = new Size(55, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "注册码：";
            this.label3.AutoSize = true;
            this.label3.Location = new Point(16, 17);
            this.label3.Name = "label3";
            this.label3.Size = new Size(55, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "机器码：";
            this.btnOK.Location = new Point(86, 138);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(85, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "登录/注册";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Location = new Point(177, 138);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            base.AcceptButton = this.btnOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(334, 171);
            base.Controls.Add(this.btnCancel);
            base.Controls.Add(this.btnOK);
            base.Controls.Add(this.tabControl1);
            base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
            base.MaximizeBox = false;
            this.MaximumSize = new Size(350, 210);
            base.MinimizeBox = false;
            this.MinimumSize = new Size(350, 210);
            base.Name = "frmLogin";
            base.Padding = new System.Windows.Forms.Padding(3);
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = " - 登录注册";
            this.tabControl1.ResumeLayout(false);
            this.tabUSER.ResumeLayout(false);
            this.tabUSER.PerformLayout();
            this.tabKEY.ResumeLayout(false);
            this.tabKEY.PerformLayout();
            base.ResumeLayout(false);
		}
	}
}
