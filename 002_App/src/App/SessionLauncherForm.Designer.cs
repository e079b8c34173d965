namespace App
{
    partial class SessionLauncherForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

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
            this.listBoxPrograms = new System.Windows.Forms.ListBox();
            this.buttonLoad = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonSetParameters = new System.Windows.Forms.Button();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.dataGridViewSelectBoxes = new App.SessionGridView();
            this.Behavior = new App.CheckColumn();
            this.Ephys = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.columnWideband = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.Start = new App.ButtonColumn();
            this.Stop = new App.ButtonColumn();
            this.RatName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.buttonClearProgramSelection = new System.Windows.Forms.Button();
            this.checkBoxUseIntegratedBehavior = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSelectBoxes)).BeginInit();
            this.SuspendLayout();
            // 
            // listBoxPrograms
            // 
            this.listBoxPrograms.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxPrograms.BackColor = System.Drawing.SystemColors.Window;
            this.listBoxPrograms.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listBoxPrograms.FormattingEnabled = true;
            this.listBoxPrograms.ItemHeight = 16;
            this.listBoxPrograms.Location = new System.Drawing.Point(13, 308);
            this.listBoxPrograms.Name = "listBoxPrograms";
            this.listBoxPrograms.Size = new System.Drawing.Size(547, 228);
            this.listBoxPrograms.TabIndex = 1;
            // 
            // buttonLoad
            // 
            this.buttonLoad.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonLoad.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.buttonLoad.Location = new System.Drawing.Point(441, 9);
            this.buttonLoad.Name = "buttonLoad";
            this.buttonLoad.Size = new System.Drawing.Size(119, 23);
            this.buttonLoad.TabIndex = 2;
            this.buttonLoad.Text = "Load All Selected";
            this.buttonLoad.UseVisualStyleBackColor = false;
            this.buttonLoad.Click += new System.EventHandler(this.LoadStart_Load);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.Location = new System.Drawing.Point(466, 125);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Close";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonSetParameters
            // 
            this.buttonSetParameters.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonSetParameters.Location = new System.Drawing.Point(441, 38);
            this.buttonSetParameters.Name = "buttonSetParameters";
            this.buttonSetParameters.Size = new System.Drawing.Size(119, 23);
            this.buttonSetParameters.TabIndex = 4;
            this.buttonSetParameters.Text = "Set Parameters";
            this.buttonSetParameters.UseVisualStyleBackColor = true;
            this.buttonSetParameters.Click += new System.EventHandler(this.buttonSetParams_Click);
            // 
            // buttonStart
            // 
            this.buttonStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonStart.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            this.buttonStart.Location = new System.Drawing.Point(441, 67);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(119, 23);
            this.buttonStart.TabIndex = 5;
            this.buttonStart.Text = "Start all selected";
            this.buttonStart.UseVisualStyleBackColor = false;
            this.buttonStart.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonStop.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            this.buttonStop.Location = new System.Drawing.Point(441, 96);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(119, 23);
            this.buttonStop.TabIndex = 6;
            this.buttonStop.Text = "Stop all running boxes";
            this.buttonStop.UseVisualStyleBackColor = false;
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // dataGridViewSelectBoxes
            // 
            this.dataGridViewSelectBoxes.AllowUserToAddRows = false;
            this.dataGridViewSelectBoxes.AllowUserToDeleteRows = false;
            this.dataGridViewSelectBoxes.AllowUserToResizeRows = false;
            this.dataGridViewSelectBoxes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridViewSelectBoxes.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewSelectBoxes.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewSelectBoxes.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Behavior,
            this.Ephys,
            this.columnWideband,
            this.Start,
            this.Stop,
            this.RatName});
            this.dataGridViewSelectBoxes.Location = new System.Drawing.Point(13, 13);
            this.dataGridViewSelectBoxes.Name = "dataGridViewSelectBoxes";
            this.dataGridViewSelectBoxes.RowHeadersWidth = 75;
            this.dataGridViewSelectBoxes.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dataGridViewSelectBoxes.Size = new System.Drawing.Size(408, 258);
            this.dataGridViewSelectBoxes.TabIndex = 9;
            this.dataGridViewSelectBoxes.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewSelectBoxes_CellContentClick);
            // 
            // Behavior
            // 
            this.Behavior.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.Behavior.FillWeight = 28F;
            this.Behavior.HeaderText = "Behavior";
            this.Behavior.MinimumWidth = 55;
            this.Behavior.Name = "Behavior";
            this.Behavior.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.Behavior.Width = 55;
            // 
            // Ephys
            // 
            this.Ephys.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.Ephys.FillWeight = 28F;
            this.Ephys.HeaderText = "Ephys";
            this.Ephys.MinimumWidth = 45;
            this.Ephys.Name = "Ephys";
            this.Ephys.Width = 45;
            // 
            // columnWideband
            // 
            this.columnWideband.FillWeight = 38F;
            this.columnWideband.HeaderText = "Raw samples";
            this.columnWideband.MinimumWidth = 60;
            this.columnWideband.Name = "columnWideband";
            // 
            // Start
            // 
            this.Start.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.Start.FillWeight = 25F;
            this.Start.HeaderText = "Start";
            this.Start.Name = "Start";
            this.Start.Text = "Start";
            this.Start.Width = 43;
            // 
            // Stop
            // 
            this.Stop.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.Stop.FillWeight = 25F;
            this.Stop.HeaderText = "Stop";
            this.Stop.Name = "Stop";
            this.Stop.Text = "Stop";
            this.Stop.Width = 43;
            // 
            // RatName
            // 
            this.RatName.HeaderText = "Subject name";
            this.RatName.Name = "RatName";
            this.RatName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // buttonClearProgramSelection
            // 
            this.buttonClearProgramSelection.Location = new System.Drawing.Point(13, 279);
            this.buttonClearProgramSelection.Name = "buttonClearProgramSelection";
            this.buttonClearProgramSelection.Size = new System.Drawing.Size(149, 23);
            this.buttonClearProgramSelection.TabIndex = 13;
            this.buttonClearProgramSelection.Text = "Clear program selections";
            this.buttonClearProgramSelection.UseVisualStyleBackColor = true;
            this.buttonClearProgramSelection.Click += new System.EventHandler(this.buttonClearProgramSelection_Click);
            // 
            // checkBoxUseIntegratedBehavior
            // 
            this.checkBoxUseIntegratedBehavior.AutoSize = true;
            this.checkBoxUseIntegratedBehavior.Location = new System.Drawing.Point(427, 154);
            this.checkBoxUseIntegratedBehavior.Name = "checkBoxUseIntegratedBehavior";
            this.checkBoxUseIntegratedBehavior.Size = new System.Drawing.Size(139, 17);
            this.checkBoxUseIntegratedBehavior.TabIndex = 14;
            this.checkBoxUseIntegratedBehavior.Text = "Use integrated behavior";
            this.checkBoxUseIntegratedBehavior.UseVisualStyleBackColor = true;
            this.checkBoxUseIntegratedBehavior.CheckedChanged += new System.EventHandler(this.checkBoxUseIntegratedBehavior_CheckedChanged);
            // 
            // Form_Load_Start_Stop_Scripts
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(572, 569);
            this.Controls.Add(this.checkBoxUseIntegratedBehavior);
            this.Controls.Add(this.buttonClearProgramSelection);
            this.Controls.Add(this.dataGridViewSelectBoxes);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.buttonSetParameters);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonLoad);
            this.Controls.Add(this.listBoxPrograms);
            this.MinimumSize = new System.Drawing.Size(516, 500);
            this.Name = "Form_Load_Start_Stop_Scripts";
            this.Text = "Select boxes and programs to run";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LoadStart_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSelectBoxes)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListBox listBoxPrograms;
        private System.Windows.Forms.Button buttonLoad;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonSetParameters;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Button buttonStop;
        private SessionGridView dataGridViewSelectBoxes;
        private System.Windows.Forms.Button buttonClearProgramSelection;
        private CheckColumn Behavior;
        private System.Windows.Forms.DataGridViewCheckBoxColumn Ephys;
        private System.Windows.Forms.DataGridViewCheckBoxColumn columnWideband;
        private ButtonColumn Start;
        private ButtonColumn Stop;
        private System.Windows.Forms.DataGridViewTextBoxColumn RatName;
        private System.Windows.Forms.CheckBox checkBoxUseIntegratedBehavior;
    }
}
