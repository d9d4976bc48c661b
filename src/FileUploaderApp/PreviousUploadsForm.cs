/*
 * Shows the list returned by Form1.LoadPreviousUploads, once at construction, in a read-only grid
 * that fills the window.
 */
using System.Windows.Forms;

namespace FileUploaderApp
{
    public class PreviousUploadsForm : Form
    {
        private System.Windows.Forms.DataGridView dataGridViewUploads;

        public PreviousUploadsForm()
        {
            InitializeComponent();
            dataGridViewUploads.DataSource = Form1.LoadPreviousUploads();
        }

        private void InitializeComponent()
        {
            this.dataGridViewUploads = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewUploads)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridViewUploads
            // 
            this.dataGridViewUploads.AllowUserToAddRows = false;
            this.dataGridViewUploads.AllowUserToDeleteRows = false;
            this.dataGridViewUploads.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.dataGridViewUploads.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewUploads.Name = "dataGridViewUploads";
            this.dataGridViewUploads.ReadOnly = true;
            // 
            // PreviousUploadsForm
            // 
            this.ClientSize = new System.Drawing.Size(560, 300);
            this.Controls.Add(this.dataGridViewUploads);
            this.Name = "PreviousUploadsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Previous Uploads";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewUploads)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
