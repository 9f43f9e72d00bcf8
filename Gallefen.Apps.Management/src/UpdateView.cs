/*
 * Runs the update check on a worker thread while the calling thread shows a modal frmProcessing.
 * The worker waits until the progress form has loaded, then routes every UI action through
 * frm.Invoke. If Detect finds an update, UpdateView asks for confirmation unless the update is
 * mandatory. The files are then listed, downloaded one at a time and replaced, and the app
 * restarts on the UI thread. The finally block closes the progress form, which ends ShowDialog so
 * RunWithProgress can abort the thread and dispose the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Gallefen.Apps.Management;

internal class UpdateView : Form
{
	private IContainer components = null;

	private Label label1;

	private TextBox txtVersion;

	private TextBox txtReleaseDate;

	private TextBox txtDescription;

	private Label label3;

	private Label label4;

	private Button btnOk;

	private Button btnCancel;

	private Label label5;

	/// <summary>
	/// Reads UpdateContext.Information, so Detect must already have filled it in.
	/// </summary>
	private UpdateView()
	{
		this.InitializeComponent();
		if (Form.ActiveForm == null)
		{
			base.StartPosition = FormStartPosition.CenterScreen;
		}
		else
		{
			base.StartPosition = FormStartPosition.CenterParent;
		}
		this.txtVersion.Text = UpdateContext.Information.Version;
		this.txtReleaseDate.Text = UpdateContext.Information.ReleaseTime.ToString("yyyy-MM-dd HH:mm");
		// Bare line feeds become CRLF because a multiline TextBox only breaks lines on CRLF.
		this.txtDescription.Text = UpdateContext.Information.Description.Replace("\n", "\r\n");
	}

	private void btnOk_Click(object sender, EventArgs e)
	{
		base.DialogResult = DialogResult.OK;
	}

	private void btnCancel_Click(object sender, EventArgs e)
	{
		base.Close();
	}

	public static void RunWithProgress()
	{
		frmProcessing frm = new frmProcessing();
		Thread thread = new Thread(ProcessUpdate);
		thread.Start(frm);
		frm.ShowDialog();
		// Runs once the progress form has closed and stops a worker that may still be running.
		thread.Abort();
		frm.Dispose();
	}

	private static void ProcessUpdate(object state)
	{
		frmProcessing frm = (frmProcessing)state;
		try
		{
            // Invoke needs the form's handle, so the worker spins until OnLoad sets the ready
            // flag, and Sleep(0) yields between checks.
            while (!frm.IsReady())
			{
				Thread.Sleep(0);
			}
            frm.Invoke(new Action(delegate
            {
                frm.SetMessage("正在检查更新...");
            }));
			if (UpdateContext.Detect())
			{
				bool isUpdate = false;
				// Invoke is synchronous, so isUpdate is set before it is tested below.
				frm.Invoke(new Action(delegate
				{
					// A mandatory update uses a null view, so isUpdate becomes true without
					// asking, and using accepts the null.
					using (UpdateView view = UpdateContext.Information.IsMustUpdate ? null : new UpdateView())
					{
						if (view == null || view.ShowDialog() == DialogResult.OK)
						{
							isUpdate = true;
						}
					}
				}));
				if (isUpdate)
				{
                    frm.Invoke(new Action(delegate
                    {
                        frm.SetMessage("加载更新列表...");
                    }));
					UpdateContext.GetFiles();
					foreach (UpdateContext.FileInformation file in UpdateContext.Files)
					{
                        frm.Invoke(new Action(delegate
                        {
                            frm.SetMessage(file.FilePath);
                        }));
						UpdateContext.Download(file);
					}
                    frm.Invoke(new Action(delegate
                    {
                        frm.SetMessage("正在替换文件...");
                    }));
					UpdateContext.Update();
					// Restart is marshalled onto the UI thread.
					frm.Invoke(new Action(UpdateContext.Restart));
				}
			}
		}
		catch (ThreadAbortException)
		{
		}
		catch (Exception ex)
		{
			Gallefen.Apps.Logger.Instance.Write(ex);
		}
		finally
		{
            frm.Invoke(new Action(delegate
            {
                frm.Close();
            }));
		}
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
        this.label1 = new Label();
        this.txtVersion = new TextBox();
        this.txtReleaseDate = new TextBox();
        this.txtDescription = new TextBox();
        this.label3 = new Label();
        this.label4 = new Label();
        this.btnOk = new Button();
        this.btnCancel = new Button();
        this.label5 = new Label();
        base.SuspendLayout();
        this.label1.AutoSize = true;
        this.label1.Location = new Point(27, -9);
        this.label1.Name = "label1";
        this.label1.Size = new Size(0, 13);
        this.label1.TabIndex = 0;
        this.txtVersion.Location = new Point(87, 12);
        this.txtVersion.Name = "txtVersion";
        this.txtVersion.ReadOnly = true;
        this.txtVersion.Size = new Size(425, 20);
        this.txtVersion.TabIndex = 2;
        this.txtReleaseDate.Location = new Point(87, 42);
        this.txtReleaseDate.Name = "txtReleaseDate";
        this.txtReleaseDate.ReadOnly = true;
        this.txtReleaseDate.Size = new Size(425, 20);
        this.txtReleaseDate.TabIndex = 3;
        this.txtDescription.Location = new Point(18, 71);
        this.txtDescription.Multiline = true;
        this.txtDescription.Name = "txtDescription";
        this.txtDescription.ReadOnly = true;
        this.txtDescription.ScrollBars = ScrollBars.Both;
        this.txtDescription.Size = new Size(494, 220);
        this.txtDescription.TabIndex = 4;
        this.label3.AutoSize = true;
        this.label3.Location = new Point(16, 17);
        this.label3.Name = "label3";
        this.label3.Size = new Size(67, 13);
        this.label3.TabIndex = 6;
        this.label3.Text = "更新版本：";
        this.label4.AutoSize = true;
        this.label4.Location = new Point(16, 45);
        this.label4.Name = "label4";
        this.label4.Size = new Size(67, 13);
        this.label4.TabIndex = 7;
        this.label4.Text = "发布时间：";
        this.btnOk.Location = new Point(356, 297);
        this.btnOk.Name = "btnOk";
        this.btnOk.Size = new Size(75, 25);
        this.btnOk.TabIndex = 8;
        this.btnOk.Text = "更新";
        this.btnOk.UseVisualStyleBackColor = true;
        this.btnOk.Click += new EventHandler(this.btnOk_Click);
        this.btnCancel.Location = new Point(437, 297);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new Size(75, 25);
        this.btnCancel.TabIndex = 9;
        this.btnCancel.Text = "取消";
        this.btnCancel.UseVisualStyleBackColor = true;
        this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
        this.label5.AutoSize = true;
        this.label5.Location = new Point(16, 303);
        this.label5.Name = "label5";
        this.label5.Size = new Size(274, 13);
        this.label5.TabIndex = 10;
        this.label5.Text = " 程序检查到有更新，您是否更新程序到最新版本？";
        base.AcceptButton = this.btnOk;
        base.AutoScaleDimensions = new SizeF(6f, 13f);
        base.AutoScaleMode = AutoScaleMode.Font;
        base.ClientSize = new Size(524, 331);
        base.Controls.Add(this.label5);
        base.Controls.Add(this.btnCancel);
        base.Controls.Add(this.btnOk);
        base.Controls.Add(this.label4);
        base.Controls.Add(this.label3);
        base.Controls.Add(this.txtDescription);
        base.Controls.Add(this.txtReleaseDate);
        base.Controls.Add(this.txtVersion);
        base.Controls.Add(this.label1);
        base.MaximizeBox = false;
        this.MaximumSize = new Size(540, 370);
        base.MinimizeBox = false;
        this.MinimumSize = new Size(540, 370);
        base.Name = "UpdateView";
        base.ShowIcon = false;
        base.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "软件更新";
        base.ResumeLayout(false);
        base.PerformLayout();
	}
}
