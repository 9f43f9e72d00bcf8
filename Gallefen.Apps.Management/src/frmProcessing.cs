/*
 * Borderless black progress box with a single centered label. OnLoad sets a ready flag so that a
 * worker thread can poll IsReady before it calls Invoke on the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class frmProcessing : Form
{
	private System.ComponentModel.IContainer components = null;

	private Label label1;

	private bool isReady;

	public frmProcessing()
	{
		this.InitializeComponent();
		if (Form.ActiveForm == null)
		{
			base.StartPosition = FormStartPosition.CenterScreen;
			return;
		}
		base.StartPosition = FormStartPosition.CenterParent;
	}

	public string GetMessage()
	{
		return this.label1.Text;
	}

	public void SetMessage(string message)
	{
		this.label1.Text = message;
	}

	public bool IsReady()
	{
		return this.isReady;
	}

	private void SetReady(bool ready)
	{
		this.isReady = ready;
	}

	protected override void OnLoad(EventArgs e)
	{
		// Set as the form loads, after its handle has been created.
		this.SetReady(true);
		base.OnLoad(e);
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
		base.SuspendLayout();
		this.label1.BackColor = SystemColors.Control;
		this.label1.Location = new Point(2, 2);
		this.label1.Name = "label1";
		this.label1.Size = new Size(176, 56);
		this.label1.TabIndex = 1;
		this.label1.Text = "...";
		this.label1.TextAlign = ContentAlignment.MiddleCenter;
		base.AutoScaleDimensions = new SizeF(6f, 13f);
		base.AutoScaleMode = AutoScaleMode.Font;
		this.BackColor = Color.Black;
		base.ClientSize = new Size(180, 60);
		base.Controls.Add(this.label1);
		base.FormBorderStyle = FormBorderStyle.None;
		base.Name = "frmProcessing";
		base.ShowIcon = false;
		base.ShowInTaskbar = false;
		base.StartPosition = FormStartPosition.CenterParent;
		base.ResumeLayout(false);
	}
}
