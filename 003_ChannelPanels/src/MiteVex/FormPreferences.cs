/*
 * Shows program preferences in a dialog and writes the user's edits back to PreferenceStore. The
 * constructor makes one scrolling tab per category. Populate runs on every visibility change: the
 * first time it builds a checkbox for each Basic boolean preference and a number box with a label
 * for each Basic integer preference, and on every run it reloads their values from the store. Each
 * control's Tag holds its preference enum key, which MyApply uses to write values back. When the
 * user closes the form it is hidden instead, so the built controls are kept for the next time it
 * is shown.
 */
namespace MiteVex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using ChannelPanels;

    public class FormPreferences : Form
    {
        /// <summary>
        /// Layout unit in pixels: each row's top is row * checkBoxHeight + borderSize, so row 2
        /// sits at 2 * 26 + 12 = 64.
        /// </summary>
        private const int borderSize = 12;
        private const int checkBoxHeight = 0x1a;
        /// <summary>
        /// Static, so BrowseForNewFolder can read it. It stays true until a FormPreferences is
        /// constructed and sets it.
        /// </summary>
        private static bool isVistaOrHigher = true;
        /// <summary>
        /// These lists hold the controls that Populate builds once. Populate and MyApply go through
        /// them to load and save values.
        /// </summary>
        private List<CheckBox> list_checkBoxes = new List<CheckBox>();
        private List<NumericUpDown> list_numericUpDowns = new List<NumericUpDown>();
        /// <summary>
        /// Set after the first Populate so later calls only refresh values and do not add duplicate
        /// controls.
        /// </summary>
        private bool optionsHaveBeenSet;
        private OpenFileDialog openFileDialog1 = new OpenFileDialog();
        private IContainer components;
        private Button buttonOK;
        private Button buttonCancel;
        private Button buttonApply;
        private TabControl tabControl1;

        public FormPreferences()
        {
            this.InitializeComponent();
            PreferenceStore.Initialize();
            // Set from an OS value of at least 8. Then cleared below if the custom folder dialog
            // is not available.
            isVistaOrHigher = (((int) GalmevanLibrary.Tools.GetOS()) >= 8) ? true : false;
            if (!GalmevanLibrary.DialogBrowseFolder.DialogAvailable)
            {
                isVistaOrHigher = false;
            }
            foreach (PreferenceStore.ProgramPreferenceCategory category in Enum.GetValues(typeof(PreferenceStore.ProgramPreferenceCategory)))
            {
                if (category != PreferenceStore.ProgramPreferenceCategory.Hidden)
                {
                    string categoryFriendlyName = PreferenceStore.categoryTitles[category];
                    // The friendly title is both key and text, and Populate finds each
                    // preference's tab by this same title.
                    this.tabControl1.TabPages.Add(categoryFriendlyName, categoryFriendlyName);
                    Panel panel = new Panel();
                    panel.AutoScroll = true;
                    panel.Dock = DockStyle.Fill;
                    // This panel is Controls[0] of the page, which Populate adds its controls to.
                    // AutoScroll lets a long list scroll.
                    this.tabControl1.TabPages[categoryFriendlyName].Controls.Add(panel);
                }
            }
        }

        public void Populate()
        {
            int row = 0;
            if (!this.optionsHaveBeenSet)
            {
                foreach (PreferenceStore.PreferenceBoolean boolean in Enum.GetValues(typeof(PreferenceStore.PreferenceBoolean)))
                {
                    if (PreferenceStore.booleanPreferences.ContainsKey(boolean))
                    {
                        PreferenceStore.PreferenceEntry preference = PreferenceStore.booleanPreferences[boolean];
                        // Preferences without the Basic flag get no control, so this dialog never
                        // reads or writes them.
                        if (preference.Flags.HasFlag(PreferenceStore.PreferenceFlags.Basic))
                        {
                            TabPage page = this.tabControl1.TabPages[PreferenceStore.categoryTitles[preference.Category]];
                            CheckBox item = new CheckBox();
                            item.Tag = boolean;
                            item.Text = preference.Description;
                            if (preference.Flags.HasFlag(PreferenceStore.PreferenceFlags.RestartRequired))
                            {
                                item.Text = item.Text + " *** requires restart to take effect ***";
                            }
                            item.AutoSize = true;
                            // The page's Tag holds its next free row, and null means the page is
                            // still empty. Checkboxes and number boxes share this counter, so on
                            // one tab the integer rows follow the boolean rows.
                            if (page.Tag == null)
                            {
                                row = 0;
                            }
                            else
                            {
                                row = (int) page.Tag;
                            }
                            item.Location = new Point(0x0F, ((row * checkBoxHeight) + borderSize) + 0);
                            page.Tag = row + 1;
                            page.Controls[0].Controls.Add(item);
                            this.list_checkBoxes.Add(item);
                        }
                    }
                }
                foreach (PreferenceStore.PreferenceInteger integer in Enum.GetValues(typeof(PreferenceStore.PreferenceInteger)))
                {
                    if (PreferenceStore.integerPreferences.ContainsKey(integer))
                    {
                        PreferenceStore.PreferenceEntry preference2 = PreferenceStore.integerPreferences[integer];
                        if (preference2.Flags.HasFlag(PreferenceStore.PreferenceFlags.Basic))
                        {
                            TabPage page2 = this.tabControl1.TabPages[PreferenceStore.categoryTitles[preference2.Category]];
                            NumericUpDown item = new NumericUpDown();
                            item.Tag = integer;
                            item.Width = 100;
                            item.AutoSize = false;
                            item.Maximum = 1000000M;
                            Label label = new Label();
                            label.Text = preference2.Description;
                            if (preference2.Flags.HasFlag(PreferenceStore.PreferenceFlags.RestartRequired))
                            {
                                label.Text = label.Text + " *** requires restart to take effect ***";
                            }
                            label.AutoSize = true;
                            if (page2.Tag == null)
                            {
                                row = 0;
                            }
                            else
                            {
                                row = (int) page2.Tag;
                            }
                            item.Location = new Point(0x0F, ((row * checkBoxHeight) + borderSize) + 0);
                            // The label sits to the right of the 100-pixel box, at x = 25 + 100 =
                            // 125, on the same row.
                            label.Location = new Point(0x19 + item.Width, ((row * checkBoxHeight) + borderSize) + 0);
                            page2.Controls[0].Controls.Add(item);
                            page2.Controls[0].Controls.Add(label);
                            page2.Tag = row + 1;
                            this.list_numericUpDowns.Add(item);
                        }
                    }
                }
                this.optionsHaveBeenSet = true;
            }
            // Values are reloaded on every call, so showing the form again drops edits that were
            // never applied.
            foreach (CheckBox box2 in this.list_checkBoxes)
            {
                PreferenceStore.PreferenceBoolean tag = (PreferenceStore.PreferenceBoolean) box2.Tag;
                box2.Checked = PreferenceStore.GetBooleanPreference(tag);
            }
            foreach (NumericUpDown up in this.list_numericUpDowns)
            {
                PreferenceStore.PreferenceInteger integer2 = (PreferenceStore.PreferenceInteger) up.Tag;
                // NumericUpDown only accepts values between its Minimum (0 by default) and its
                // Maximum of 1000000 set above.
                up.Value = (decimal) PreferenceStore.GetIntegerPreference(integer2);
            }
        }

        private void buttonApply_Click(object sender, EventArgs e)
        {
            this.MyApply();
        }

        /// <summary>
        /// Writes each control's value back through its Tag key. When a setter returns true, a
        /// relaunch notice naming the preference's RegistryName is shown. It returns true in every
        /// case, so OK always hides the form.
        /// </summary>
        private bool MyApply()
        {
            foreach (CheckBox box in this.list_checkBoxes)
            {
                PreferenceStore.PreferenceBoolean flag = (PreferenceStore.PreferenceBoolean) box.Tag;
                if (PreferenceStore.SetBooleanPreference(flag, box.Checked))
                {
                    PreferenceStore.PreferenceEntry preference = PreferenceStore.booleanPreferences[flag];
                    MessageBox.Show("Change in " + preference.RegistryName + " will take effect only after relaunch");
                }
            }
            foreach (NumericUpDown up in this.list_numericUpDowns)
            {
                PreferenceStore.PreferenceInteger integer = (PreferenceStore.PreferenceInteger) up.Tag;
                // Convert.ToInt32 gives an exact value here because the box shows no decimal
                // places by default.
                if (PreferenceStore.SetIntegerPreference(integer, Convert.ToInt32(up.Value)))
                {
                    PreferenceStore.PreferenceEntry preference2 = PreferenceStore.integerPreferences[integer];
                    MessageBox.Show("Change in " + preference2.RegistryName + " will take effect only after relaunch");
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the custom dialog when the constructor allowed it, and the standard
        /// FolderBrowserDialog otherwise. The fallback returns null on cancel.
        /// </summary>
        public static string BrowseForNewFolder(string startFolder)
        {
            if (isVistaOrHigher)
            {
                return GalmevanLibrary.DialogBrowseFolder.Show(startFolder);
            }
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.SelectedPath = startFolder;
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return null;
            }
            return dialog.SelectedPath;
        }

        private static void buttonBrowse_Click(TextBox tb)
        {
            string startFolder = BrowseForNewFolder(tb.Text);
            // A null or empty result leaves the text box unchanged.
            if ((startFolder != null) && (startFolder != ""))
            {
                tb.Text = startFolder;
            }
        }

        /// <summary>
        /// Hides without applying, and the next show reloads the stored values.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (this.MyApply())
            {
                this.Visible = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A close by the user is cancelled and turned into a hide so the form can be reused.
        /// Closes for other reasons, such as the application exiting, go ahead normally.
        /// </summary>
        private void FormPreferences_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        /// <summary>
        /// Fires on both show and hide, so Populate also runs when the form is hidden.
        /// </summary>
        private void FormPreferences_VisibleChanged(object sender, EventArgs e)
        {
            this.Populate();
        }

        /// <summary>
        /// Sets PreferenceStore.FirstRun to true.
        /// </summary>
        private void OnLeave_Handler(object sender, EventArgs e)
        {
            PreferenceStore.FirstRun = true;
        }

        /// <summary>
        /// Builds the fixed controls: three buttons pinned to the bottom and a tab control that
        /// stretches on all sides. It also hooks up the FormClosing and VisibleChanged handlers
        /// that the hide-and-repopulate cycle relies on.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormPreferences));
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.buttonApply = new Button();
            this.tabControl1 = new TabControl();
            base.SuspendLayout();
            this.buttonOK.Anchor = AnchorStyles.Bottom;
            this.buttonOK.Location = new Point(0xea, 0x21e);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(0x4b, 0x17);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.Anchor = AnchorStyles.Bottom;
            this.buttonCancel.Location = new Point(0x19e, 0x21e);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(0x4b, 0x17);
            this.buttonCancel.TabIndex = 8;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            this.buttonApply.Anchor = AnchorStyles.Bottom;
            this.buttonApply.Location = new Point(0x142, 0x21e);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new Size(0x4b, 0x17);
            this.buttonApply.TabIndex = 0x15;
            this.buttonApply.Text = "Apply";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new EventHandler(this.buttonApply_Click);
            this.tabControl1.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top);
            this.tabControl1.Location = new Point(12, 12);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(730, 0x20c);
            this.tabControl1.TabIndex = 0x16;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.ClientSize = new Size(0x2ef, 0x241);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Icon = (Icon) resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormPreferences";
            this.SizeGripStyle = SizeGripStyle.Show;
            this.Text = "Preferences";
            this.FormClosing += new FormClosingEventHandler(this.FormPreferences_FormClosing);
            this.VisibleChanged += new EventHandler(this.FormPreferences_VisibleChanged);
            base.ResumeLayout(false);
        }
    }
}
