namespace AEPDownloader
{
    partial class MainForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.transferringFileLabel = new System.Windows.Forms.Label();
            this.targetPrinterLabel = new System.Windows.Forms.Label();
            this.progressBar1 = new ProgressBarEx();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.transferringFileLabel);
            this.panel1.Controls.Add(this.targetPrinterLabel);
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(322, 86);
            this.panel1.TabIndex = 1;
            // 
            // transferringFileLabel
            // 
            this.transferringFileLabel.AutoSize = true;
            this.transferringFileLabel.Location = new System.Drawing.Point(9, 12);
            this.transferringFileLabel.Margin = new System.Windows.Forms.Padding(0, 3, 3, 0);
            this.transferringFileLabel.Name = "transferringFileLabel";
            this.transferringFileLabel.Size = new System.Drawing.Size(85, 13);
            this.transferringFileLabel.TabIndex = 5;
            this.transferringFileLabel.Text = "Transferring file: ";
            // 
            // targetPrinterLabel
            // 
            this.targetPrinterLabel.AutoSize = true;
            this.targetPrinterLabel.Location = new System.Drawing.Point(9, 31);
            this.targetPrinterLabel.Margin = new System.Windows.Forms.Padding(0, 3, 3, 0);
            this.targetPrinterLabel.Name = "targetPrinterLabel";
            this.targetPrinterLabel.Size = new System.Drawing.Size(73, 13);
            this.targetPrinterLabel.TabIndex = 6;
            this.targetPrinterLabel.Text = "Target printer:";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 54);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(298, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(322, 86);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AEP Downloader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private ProgressBarEx progressBar1;
        private System.Windows.Forms.Label transferringFileLabel;
        private System.Windows.Forms.Label targetPrinterLabel;
    }
}
