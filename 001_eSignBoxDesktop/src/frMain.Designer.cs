namespace eSignBoxDesktop
{
    partial class frMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frMain));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.laStatus = new System.Windows.Forms.Label();
            this.progressTotal = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::eSignBoxDesktop.Properties.Resources.splash;
            this.pictureBox1.Location = new System.Drawing.Point(0, -1);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(600, 400);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // laStatus
            // 
            this.laStatus.AutoSize = true;
            this.laStatus.BackColor = System.Drawing.Color.White;
            this.laStatus.Location = new System.Drawing.Point(12, 373);
            this.laStatus.Name = "laStatus";
            this.laStatus.Size = new System.Drawing.Size(65, 13);
            this.laStatus.TabIndex = 1;
            this.laStatus.Text = "Yükleniyor...";
            // 
            // progressTotal
            // 
            this.progressTotal.Location = new System.Drawing.Point(334, 367);
            this.progressTotal.Name = "progressTotal";
            this.progressTotal.Size = new System.Drawing.Size(251, 23);
            this.progressTotal.Step = 1;
            this.progressTotal.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressTotal.TabIndex = 2;
            this.progressTotal.Value = 1;
            this.progressTotal.Visible = false;
            // 
            // frMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 400);
            this.Controls.Add(this.progressTotal);
            this.Controls.Add(this.laStatus);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "eSignBox App";
            this.Shown += new System.EventHandler(this.frMain_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label laStatus;
        private System.Windows.Forms.ProgressBar progressTotal;
    }
}
