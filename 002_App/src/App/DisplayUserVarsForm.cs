using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ClassLibraryShared;


namespace App {
    internal partial class DisplayUserVarsForm : Form {
        private List<Language.Expression> variables; // track all variables visible/created
        private Language.BoxState boxState;  // holds dictionary  

        // constructor
        public DisplayUserVarsForm(){
            InitializeComponent();
        }

        // loads the dictionary of user vars created in the vocab module into the grid
        public void LoadVariables(Language.BoxState state) {
            // The grid is cleared before the empty check, so an empty state leaves no stale rows,
            // but variables keeps its previous list.
            boxState = state; // save the pointer to the dictionary so all vars accessed without pointer
            // handle zero variable case
            dataGridViewUserVars.Rows.Clear();
            if (boxState.Labels.Count > 0){
                dataGridViewUserVars.Rows.Add(boxState.Labels.Count);
            } else {
                return;  // nothing to do
            }


            variables = new List<Language.Expression>(boxState.Labels.Count);
            int k = 0;
            foreach (System.Collections.DictionaryEntry entry in boxState.Labels) {
                Language.Expression expression = (Language.Expression)entry.Value;
                variables.Add(expression);
                dataGridViewUserVars.Rows[k].Cells[0].Value = entry.Key;
                dataGridViewUserVars.Rows[k].Cells[1].Value = expression.Evaluate(boxState).ToString();
                k++;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e) {
            // Hiding rather than closing keeps the form reusable for another LoadVariables call.
            // Under Mono a dialog ended by Hide alone leaves the other windows disabled.
            DialogResult = DialogResult.OK;
            this.Hide();
        }

        // this signals a change to datagrid
        private void dataGridViewUserVars_CellValueChanged(object sender, DataGridViewCellEventArgs e) {
            if (e.ColumnIndex != 1 || e.RowIndex < 0)
                return;
            
            // change in the list goes to the variable
            DataGridViewCellCollection cells = dataGridViewUserVars.Rows[e.RowIndex].Cells;
            // Row index doubles as the list index, so variables must be filled in the same order
            // rows were numbered; the grid forbids adding or deleting rows to keep this true.
            Language.Expression variable = variables[e.RowIndex];
            string text = (string)cells[1].Value;
            try {
                // decimal.Parse uses the current culture and throws on empty or non-numeric text;
                // the message box reports it and the cell keeps the rejected text.
                variable.TrySetValue(boxState, decimal.Parse(text));
            } catch (Exception ex) {
                MessageBox.Show(("Error " + ex.Message + " in value for " + cells[0].Value));
                return;
            }
        }
    }
}
