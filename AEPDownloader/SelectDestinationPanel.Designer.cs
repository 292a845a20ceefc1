namespace AEPDownloader
{
    partial class SelectDestinationPanel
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.psimButton = new System.Windows.Forms.Button();
            this.textLabel = new System.Windows.Forms.Label();
            this.printerButton = new AEPDownloader.ButtonEx();
            this.SuspendLayout();
            // 
            // psimButton
            // 
            this.psimButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.psimButton.Location = new System.Drawing.Point(37, 33);
            this.psimButton.Name = "psimButton";
            this.psimButton.Size = new System.Drawing.Size(117, 45);
            this.psimButton.TabIndex = 0;
            this.psimButton.Text = "PSim";
            this.psimButton.UseVisualStyleBackColor = true;
            this.psimButton.Click += new System.EventHandler(this.psimButton_Click);
            // 
            // textLabel
            // 
            this.textLabel.Location = new System.Drawing.Point(3, 0);
            this.textLabel.Name = "textLabel";
            this.textLabel.Size = new System.Drawing.Size(316, 29);
            this.textLabel.TabIndex = 2;
            this.textLabel.Text = "Please select a target printer for the package:";
            this.textLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // printerButton
            // 
            this.printerButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.printerButton.Location = new System.Drawing.Point(160, 32);
            this.printerButton.Name = "printerButton";
            this.printerButton.Size = new System.Drawing.Size(117, 45);
            this.printerButton.Subtext = "";
            this.printerButton.TabIndex = 3;
            this.printerButton.Text = "Printer";
            this.printerButton.UseVisualStyleBackColor = true;
            this.printerButton.Click += new System.EventHandler(this.printerButton_Click);
            // 
            // SelectDestinationPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.printerButton);
            this.Controls.Add(this.textLabel);
            this.Controls.Add(this.psimButton);
            this.Name = "SelectDestinationPanel";
            this.Size = new System.Drawing.Size(322, 110);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button psimButton;
        private System.Windows.Forms.Label textLabel;
        private ButtonEx printerButton;
    }
}
