namespace smssends
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;
        private string sqlinstance = "";
        private string databasename = "";
        private string smsfilter = "";
        private string sqlusername = "sa";
        private string sqlpassword = "SQL_PASSWORD_PLACEHOLDER";
        private string constr = "";
        private string logfile = @"c:\smslog.txt";
        private string smsurl = "";
        private string smsdomain = "";
        private string smsuser = "";
        private string smspass = "";
        private int servertype = 0;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ارسال پیامک ";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
