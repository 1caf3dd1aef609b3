namespace NESYSRevivalLauncher.Forms
{
    partial class UpdateWindow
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
            this.label1 = new System.Windows.Forms.Label();
            this.prgDownloadPercentage = new System.Windows.Forms.ProgressBar();
            this.lblTotalDownloaded = new System.Windows.Forms.Label();
            this.lblDownloadSpeed = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(299, 26);
            this.label1.TabIndex = 0;
            this.label1.Text = "Updating my garage... Please wait.\r\nNOTE: This may take a minute depending on your connection";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // prgDownloadPercentage
            // 
            this.prgDownloadPercentage.Location = new System.Drawing.Point(12, 38);
            this.prgDownloadPercentage.Name = "prgDownloadPercentage";
            this.prgDownloadPercentage.Size = new System.Drawing.Size(299, 23);
            this.prgDownloadPercentage.TabIndex = 1;
            // 
            // lblTotalDownloaded
            // 
            this.lblTotalDownloaded.Location = new System.Drawing.Point(12, 64);
            this.lblTotalDownloaded.Name = "lblTotalDownloaded";
            this.lblTotalDownloaded.Size = new System.Drawing.Size(151, 13);
            this.lblTotalDownloaded.TabIndex = 2;
            this.lblTotalDownloaded.Text = "0 of 0mb downloaded";
            // 
            // lblDownloadSpeed
            // 
            this.lblDownloadSpeed.Location = new System.Drawing.Point(169, 64);
            this.lblDownloadSpeed.Name = "lblDownloadSpeed";
            this.lblDownloadSpeed.Size = new System.Drawing.Size(142, 13);
            this.lblDownloadSpeed.TabIndex = 3;
            this.lblDownloadSpeed.Text = "0mb/s";
            this.lblDownloadSpeed.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // UpdateWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(324, 87);
            this.ControlBox = false;
            this.Controls.Add(this.lblDownloadSpeed);
            this.Controls.Add(this.lblTotalDownloaded);
            this.Controls.Add(this.prgDownloadPercentage);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateWindow";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NESYS Revival Launcher";
            this.Load += new System.EventHandler(this.UpdateWindow_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar prgDownloadPercentage;
        private System.Windows.Forms.Label lblTotalDownloaded;
        private System.Windows.Forms.Label lblDownloadSpeed;
    }
}
