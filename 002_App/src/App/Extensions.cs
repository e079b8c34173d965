/*
 * Provides enum helpers that turn values into their DescriptionAttribute text and back, an array
 * filler, and a warnings window. Worker threads feed the window through AppendWarning and
 * ShowThreadSafe, which hand the work to the UI thread with BeginInvoke. Closing or acknowledging
 * the window only hides it, unless Logger.Shutdown is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;


namespace App
{
    static class EnumExtensions                                                                                //extension methods
    {
        
        /// <summary>
        /// The value is boxed through object so it can be cast to Enum; a struct T that is not an
        /// enum fails that cast with InvalidCastException.
        /// </summary>
        public static string GetDescription<T>(this T enumerationValue) where T : struct
        {
            return GetDescriptionAsString((Enum)(object)enumerationValue);
        }
        
        /// <summary>
        /// Gets the description of an Enum's value, which is defined by a <see cref="DescriptionAttribute"/>
        /// </summary>
        private static string GetDescriptionAsString(Enum enumerationValue)
        {
            // Tries to find a DescriptionAttribute for a potential friendly name
            // for the enum
            FieldInfo fieldInfo = enumerationValue.GetType().GetField(enumerationValue.ToString());
            DescriptionAttribute[] attributeArray = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributeArray != null && attributeArray.Length > 0)
            {
                // Pull out the description value
                return attributeArray[0].Description;
            }
            else
            {
                // If we have no description attribute, just return the ToString of the enum
                return enumerationValue.ToString();
            }
        }

        /// <summary>
        /// A member with a DescriptionAttribute matches only its description, never its name, and a
        /// member without one matches by name; the comparison is exact and case-sensitive, e.g. Foo
        /// marked [Description('Bar')] is found by 'Bar' but not by 'Foo'.
        /// </summary>
        public static T FromDescription<T>(string description)
        {
            var type = typeof(T);
            if (!type.IsEnum)
                throw new InvalidOperationException();

            foreach (var field in type.GetFields())
            {
                var attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
                if (attribute != null)
                {
                    if (attribute.Description == description)
                        return (T)field.GetValue(null);
                }
                else
                {
                    if (field.Name == description)
                        return (T)field.GetValue(null);
                }
            }

            // Reached when no member matches; unlike GetDescription there is no fallback value.
            throw new ArgumentException("Not found.", "description");
        }

        /// <summary>
        /// Overwrites every slot, including ones already set, with a new T and returns the same
        /// array so the call can be chained onto its allocation.
        /// </summary>
        public static T[] InitializeArray<T>(this T[] theArray) where T : new()
        {
            for (int i = 0; i < theArray.Length; i++ )
            {
                theArray[i] = new T();
            }
            return theArray;
        }


    }

    class WarningBoxForm : Form
    {
        #region Fields

        private System.ComponentModel.IContainer components;
        private Button buttonOK;
        private TextBox textBoxWarnings;
        #endregion Field

        #region Constructors

        public WarningBoxForm()
        {
            InitializeComponent();
            // Creating the handle up front lets InvokeRequired and BeginInvoke work from
            // background threads before the form is first shown.
            this.CreateHandle();
        }

        #endregion Constructors
        #region Event Handlers

        /// <summary>
        /// Acknowledge hides the window and throws away the warnings shown so far; the form is not
        /// closed.
        /// </summary>
        private void button1_Click(Object sender, EventArgs e)
        {
            Hide();
            textBoxWarnings.Text = "";
        }

        #endregion Event Handlers

        public void ClearWarnings()
        {
            textBoxWarnings.Text = "";
        }

        public void AppendWarning(string text)
        {
            if (this.InvokeRequired)
            {
                // Re-posts the same call to the UI thread and returns without waiting, so worker
                // threads never block on the UI.
                this.BeginInvoke((MethodInvoker)delegate()
                {
                    AppendWarning(text);


                });
                return;
            }
            else
            {
                int maxLen = 64000;
                // Keeps only the newest 64000 characters, e.g. 70000 existing characters lose
                // their first 6000; the trim runs before the append, so the box can go over the
                // cap by the new text.
                if (this.textBoxWarnings.Text.Length > maxLen)
                {
                    this.textBoxWarnings.Text = this.textBoxWarnings.Text.Remove(0, this.textBoxWarnings.Text.Length - maxLen);
                }
                
                // A multiline TextBox only breaks lines on \r\n, so bare newlines are converted.
                text = text.Replace("\n", "\r\n");
                textBoxWarnings.Text += text;           
            }
        }

        // Use a thread-safe call,
        public void ShowThreadSafe()
        {
            if (!this.IsHandleCreated)
            {
                this.CreateHandle();
            }
            if (this.InvokeRequired)           
            {
                this.BeginInvoke((MethodInvoker)delegate()
                {
                    Show();
                });
                return;
            }
            else
            {
                Show();
            }
        }

        private void FormWarningBox_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Logger.Shutdown)
            {
                return;
            }
            // Outside shutdown the close is cancelled and the form is hidden, so the same instance
            // stays available for later warnings.
            e.Cancel = true;
            Hide();
        }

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
            this.buttonOK = new System.Windows.Forms.Button();
            this.textBoxWarnings = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.buttonOK.AutoSize = true;
            this.buttonOK.Location = new System.Drawing.Point(199, 409);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(82, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "Acknowledge";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.button1_Click);
            // 
            // textBoxWarnings
            // 
            this.textBoxWarnings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxWarnings.Location = new System.Drawing.Point(3, 3);
            this.textBoxWarnings.Multiline = true;
            this.textBoxWarnings.Name = "textBoxWarnings";
            this.textBoxWarnings.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxWarnings.Size = new System.Drawing.Size(471, 400);
            this.textBoxWarnings.TabIndex = 2;
            // 
            // WarningBoxForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(477, 443);
            this.Controls.Add(this.textBoxWarnings);
            this.Controls.Add(this.buttonOK);
            this.Name = "FormWarningBox";
            this.Text = "Warnings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormWarningBox_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
