namespace DraneBex
{
    partial class FormFwVersions
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBoxVerString = new System.Windows.Forms.TextBox();
            this.pictureBoxDeviceImg = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxBDA = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxBatteryChargeState = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonOK = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDeviceImg)).BeginInit();
            this.SuspendLayout();
            // 
            // textBoxVerString
            // 
            this.textBoxVerString.Location = new System.Drawing.Point(12, 12);
            this.textBoxVerString.Multiline = true;
            this.textBoxVerString.Name = "textBoxVerString";
            this.textBoxVerString.ReadOnly = true;
            this.textBoxVerString.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxVerString.Size = new System.Drawing.Size(300, 140);
            this.textBoxVerString.TabIndex = 0;
            // 
            // pictureBoxDeviceImg
            // 
            this.pictureBoxDeviceImg.Location = new System.Drawing.Point(324, 12);
            this.pictureBoxDeviceImg.Name = "pictureBoxDeviceImg";
            this.pictureBoxDeviceImg.Size = new System.Drawing.Size(100, 140);
            this.pictureBoxDeviceImg.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxDeviceImg.TabIndex = 1;
            this.pictureBoxDeviceImg.TabStop = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 165);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(100, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Bluetooth address:";
            // 
            // textBoxBDA
            // 
            this.textBoxBDA.Location = new System.Drawing.Point(130, 162);
            this.textBoxBDA.Name = "textBoxBDA";
            this.textBoxBDA.ReadOnly = true;
            this.textBoxBDA.Size = new System.Drawing.Size(182, 20);
            this.textBoxBDA.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 195);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(100, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Battery charge:";
            this.label4.Visible = false;
            // 
            // textBoxBatteryChargeState
            // 
            this.textBoxBatteryChargeState.Location = new System.Drawing.Point(130, 192);
            this.textBoxBatteryChargeState.Name = "textBoxBatteryChargeState";
            this.textBoxBatteryChargeState.ReadOnly = true;
            this.textBoxBatteryChargeState.Size = new System.Drawing.Size(182, 20);
            this.textBoxBatteryChargeState.TabIndex = 5;
            this.textBoxBatteryChargeState.Visible = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 225);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(21, 13);
            this.label5.TabIndex = 6;
            this.label5.Text = "0%";
            this.label5.Visible = false;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(280, 225);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(33, 13);
            this.label6.TabIndex = 8;
            this.label6.Text = "100%";
            this.label6.Visible = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(40, 222);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(234, 18);
            this.progressBar1.TabIndex = 7;
            this.progressBar1.Visible = false;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(349, 220);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 9;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // FormFwVersions
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(436, 255);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.textBoxBatteryChargeState);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.textBoxBDA);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.pictureBoxDeviceImg);
            this.Controls.Add(this.textBoxVerString);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormFwVersions";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Scanner firmware versions";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDeviceImg)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.TextBox textBoxVerString;
        public System.Windows.Forms.PictureBox pictureBoxDeviceImg;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.TextBox textBoxBDA;
        public System.Windows.Forms.Label label4;
        public System.Windows.Forms.TextBox textBoxBatteryChargeState;
        public System.Windows.Forms.Label label5;
        public System.Windows.Forms.Label label6;
        public System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button buttonOK;
    }
}
