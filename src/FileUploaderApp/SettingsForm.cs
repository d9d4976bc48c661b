/*
 * Edits settings.json in a dialog. The constructor loads the file, or defaults when it is absent,
 * into the folder list, the subfolder check box and the service combo box. Add and Remove change
 * only the list on screen. Save's handler writes all three values back as indented JSON, and the
 * button's DialogResult OK closes the dialog. Cancel closes it without writing anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace FileUploaderApp
{
    public class SettingsForm : Form
    {
        private string settingsFilePath = Path.Combine(Form1.GetLocalAppDataPath(), "settings.json");
        private System.Windows.Forms.Label labelFolders;
        private System.Windows.Forms.ListBox listBoxFolders;
        private System.Windows.Forms.Button buttonAdd;
        private System.Windows.Forms.Button buttonRemove;
        private System.Windows.Forms.CheckBox checkBoxSubfolders;
        private System.Windows.Forms.Label labelService;
        private System.Windows.Forms.ComboBox comboBoxService;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonCancel;

        public SettingsForm()
        {
            InitializeComponent();
            // An absent file gives an empty folder list, no subfolders and no service.
            Settings settings = File.Exists(settingsFilePath) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsFilePath)) : new Settings();
            listBoxFolders.Items.AddRange(settings.FoldersToWatch.ToArray());
            checkBoxSubfolders.Checked = settings.IncludeSubfolders;
            // A saved name that isn't among the combo box items, or null, leaves nothing selected.
            comboBoxService.SelectedItem = settings.ServiceOption;
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                // Duplicates are found by exact string match, so the same folder spelled
                // differently would be added twice.
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK && !listBoxFolders.Items.Contains(folderBrowserDialog.SelectedPath))
                {
                    listBoxFolders.Items.Add(folderBrowserDialog.SelectedPath);
                }
            }
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            listBoxFolders.Items.Remove(listBoxFolders.SelectedItem);
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            Settings settings = new Settings
            {
                FoldersToWatch = listBoxFolders.Items.Cast<string>().ToList(),
                IncludeSubfolders = checkBoxSubfolders.Checked,
                ServiceOption = (string)comboBoxService.SelectedItem
            };
            File.WriteAllText(settingsFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        private void InitializeComponent()
        {
            this.labelFolders = new System.Windows.Forms.Label();
            this.listBoxFolders = new System.Windows.Forms.ListBox();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.checkBoxSubfolders = new System.Windows.Forms.CheckBox();
            this.labelService = new System.Windows.Forms.Label();
            this.comboBoxService = new System.Windows.Forms.ComboBox();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelFolders
            // 
            this.labelFolders.AutoSize = true;
            this.labelFolders.Location = new System.Drawing.Point(12, 9);
            this.labelFolders.Name = "labelFolders";
            this.labelFolders.TabIndex = 0;
            this.labelFolders.Text = "Watched folders:";
            // 
            // listBoxFolders
            // 
            this.listBoxFolders.Location = new System.Drawing.Point(12, 27);
            this.listBoxFolders.Name = "listBoxFolders";
            this.listBoxFolders.TabIndex = 1;
            this.listBoxFolders.Size = new System.Drawing.Size(260, 95);
            // 
            // buttonAdd
            // 
            this.buttonAdd.Location = new System.Drawing.Point(278, 27);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.TabIndex = 2;
            this.buttonAdd.Size = new System.Drawing.Size(75, 23);
            this.buttonAdd.Text = "Add...";
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // buttonRemove
            // 
            this.buttonRemove.Location = new System.Drawing.Point(278, 56);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.TabIndex = 3;
            this.buttonRemove.Size = new System.Drawing.Size(75, 23);
            this.buttonRemove.Text = "Remove";
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // checkBoxSubfolders
            // 
            this.checkBoxSubfolders.AutoSize = true;
            this.checkBoxSubfolders.Location = new System.Drawing.Point(12, 130);
            this.checkBoxSubfolders.Name = "checkBoxSubfolders";
            this.checkBoxSubfolders.TabIndex = 4;
            this.checkBoxSubfolders.Text = "Include subfolders";
            // 
            // labelService
            // 
            this.labelService.AutoSize = true;
            this.labelService.Location = new System.Drawing.Point(12, 162);
            this.labelService.Name = "labelService";
            this.labelService.TabIndex = 5;
            this.labelService.Text = "Service:";
            // 
            // comboBoxService
            // 
            this.comboBoxService.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxService.Items.AddRange(new object[] { "cylebex.top", "temp.sh", "dro.pm", "catbox.moe" });
            this.comboBoxService.Location = new System.Drawing.Point(70, 159);
            this.comboBoxService.Name = "comboBoxService";
            this.comboBoxService.TabIndex = 6;
            this.comboBoxService.Size = new System.Drawing.Size(202, 21);
            // 
            // buttonSave
            // 
            this.buttonSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonSave.Location = new System.Drawing.Point(197, 195);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.TabIndex = 7;
            this.buttonSave.Size = new System.Drawing.Size(75, 23);
            this.buttonSave.Text = "Save";
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(278, 195);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.TabIndex = 8;
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.Text = "Cancel";
            // 
            // SettingsForm
            // 
            this.AcceptButton = this.buttonSave;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(365, 230);
            this.Controls.Add(this.labelFolders);
            this.Controls.Add(this.listBoxFolders);
            this.Controls.Add(this.buttonAdd);
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.checkBoxSubfolders);
            this.Controls.Add(this.labelService);
            this.Controls.Add(this.comboBoxService);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
