/*
 * Modal dialog that edits a duration as minutes and seconds in two spin boxes, each limited to
 * 0–60. OK sets DialogResult.OK, Cancel or Escape returns Cancel, and the caller reads the
 * internal spin boxes afterwards.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace UOArtifactTimer {
	public class SetTimer : Form {
		private Button okButton;
		private Button cancelButton;
		internal NumericUpDown numericUpDownMinute;
		internal NumericUpDown numericUpDownSecond;
		private Label label;
		private Label label1;

		private Container components = null;

		public SetTimer(int minutes, int seconds) {
			InitializeComponent();
			// NumericUpDown throws ArgumentOutOfRangeException for a value outside 0–60, so
			// callers must pass values in that range.
			this.numericUpDownMinute.Value = minutes;
			this.numericUpDownSecond.Value = seconds;
		}

		protected override void Dispose(bool disposing) {
			if(disposing) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.numericUpDownMinute = new NumericUpDown();
			this.numericUpDownSecond = new NumericUpDown();
			this.label = new Label();
			this.label1 = new Label();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinute)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownSecond)).BeginInit();
			this.SuspendLayout();
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(32, 72);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(120, 72);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Abbrechen";
			// 
			// numericUpDownMinute
			// 
			this.numericUpDownMinute.Location = new System.Drawing.Point(32, 32);
			this.numericUpDownMinute.Maximum = new decimal(new int[] {60,
																		 0,
																		 0,
																		 0});
			this.numericUpDownMinute.Name = "numericUpDownMinute";
			this.numericUpDownMinute.Size = new System.Drawing.Size(40, 20);
			this.numericUpDownMinute.TabIndex = 3;
			// 
			// numericUpDownSecond
			// 
			this.numericUpDownSecond.Location = new System.Drawing.Point(80, 32);
			this.numericUpDownSecond.Maximum = new decimal(new int[] {60,
																	 0,
																	 0,
																	 0});
			this.numericUpDownSecond.Name = "numericUpDownSecond";
			this.numericUpDownSecond.Size = new System.Drawing.Size(40, 20);
			this.numericUpDownSecond.TabIndex = 4;
			// 
			// label
			// 
			this.label.Location = new System.Drawing.Point(72, 32);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(16, 16);
			this.label.TabIndex = 5;
			this.label.Text = ":";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(32, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(112, 23);
			this.label1.TabIndex = 6;
			this.label1.Text = "Minuten : Sekunden";
			// 
			// SetTimer
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(224, 118);
			this.ControlBox = false;
			this.Controls.AddRange(new Control[] {this.numericUpDownSecond,
													 this.numericUpDownMinute,
													 this.cancelButton,
													 this.okButton,
													 this.label,
													 this.label1});
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "SetTimer";
			this.ShowInTaskbar = false;
			this.Text = "Timer einstellen";
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinute)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownSecond)).EndInit();
			this.ResumeLayout(false);

		}

		private void okButton_Click(object sender, EventArgs e) {
			this.DialogResult = System.Windows.Forms.DialogResult.OK ;
		}
	}
}
