namespace App {
    partial class DisplayUserVarsForm {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.dataGridViewUserVars = new System.Windows.Forms.DataGridView();
            this.columnParameter = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonBack = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewUserVars)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridViewUserVars
            // 
            this.dataGridViewUserVars.AllowUserToAddRows = false;
            this.dataGridViewUserVars.AllowUserToDeleteRows = false;
            this.dataGridViewUserVars.AllowUserToResizeRows = false;
            this.dataGridViewUserVars.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewUserVars.BackgroundColor = System.Drawing.SystemColors.ControlLight;
            this.dataGridViewUserVars.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewUserVars.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.columnParameter,
            this.columnValue});
            this.dataGridViewUserVars.GridColor = System.Drawing.SystemColors.ControlLight;
            this.dataGridViewUserVars.Location = new System.Drawing.Point(13, 13);
            this.dataGridViewUserVars.MultiSelect = false;
            this.dataGridViewUserVars.Name = "dataGridViewUserVars";
            this.dataGridViewUserVars.RowHeadersVisible = false;
            this.dataGridViewUserVars.Size = new System.Drawing.Size(459, 379);
            this.dataGridViewUserVars.TabIndex = 0;
            this.dataGridViewUserVars.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewUserVars_CellValueChanged);
            // 
            // columnParameter
            // 
            this.columnParameter.HeaderText = "Parameter";
            this.columnParameter.Name = "Parameter";
            // 
            // columnValue
            // 
            this.columnValue.FillWeight = 50F;
            this.columnValue.HeaderText = "Value";
            this.columnValue.Name = "Value";
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.buttonOK.Location = new System.Drawing.Point(255, 420);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonBack
            // 
            this.buttonBack.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.buttonBack.Location = new System.Drawing.Point(138, 420);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(75, 23);
            this.buttonBack.TabIndex = 2;
            this.buttonBack.Text = "Cancel";
            this.buttonBack.UseVisualStyleBackColor = true;
            this.buttonBack.Visible = false;
            // 
            // FormDisplayUserVars
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 462);
            this.Controls.Add(this.buttonBack);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.dataGridViewUserVars);
            this.Name = "FormDisplayUserVars";
            this.Text = "DisplayUserVariables";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewUserVars)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridView dataGridViewUserVars;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonBack;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnParameter;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnValue;
    }
}
