using System;
using System.ComponentModel;
using System.Windows.Forms;
using Licensing;

namespace App
{
    class ActivationForm : Form
    {
        public const int NoLimit = -1;

        public bool retryRequested;
        private const int timesToRetry = 3;

        private LicenseActivator _activationLicenseFake;
        private string productKey;
        private string customerName;
        private string _productKey2;
        private string _activationKey2;
        private bool _activationActive2;
        private DateTime _activationDate2;
        private bool wasCanceled;    // activation canceled by the user

        private ProgressReporter.StatusCallback userInfoDelegate;

        private int numTimesToRetry = timesToRetry;

        // tracks whether server activation is complete (either success, fail, or cancel)
        bool activationComplete;
        object activationCompleteLocker = new object();

        private IContainer components;
        private Label actionLabel;
        private ProgressBar progressBar;
        private Button buttonCancel;

        public ActivationForm(string productName, string _productKey, string _customerName, LicenseInfo license,
            int productId, bool useLocalHost, ProgressReporter.StatusCallback userInfoDelegate)
        {
            InitializeComponent();

            actionLabel.Text = productName + " (requires internet. May take a couple of minutes.)";
            productKey = _productKey;
            customerName = _customerName;

            this.userInfoDelegate = userInfoDelegate;

            this._activationActive2 = false;

            // if the ProductId hasn't been set in the license yet, then set it
            if (license.valueExists("ProductId") == false && productId > 0)
                license.setValue("ProductId", ValueFormat.Integer, 32, productId);

            LicenseValidator eaf;

            try
            {
                // create the encrypted Key object
                eaf = new LicenseValidator(license, _productKey);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: " + e.Message + "\r\n\r\nCannot activate product.\r\n\r\n" 
                    + "Please contact support@licensing.example for a valid license.");
                this._activationActive2 = false;
                // The constructor returns before ShowDialog, so no dialog appears and Succeeded
                // stays false.
                return;
            }
            byte[] data = null;
            // set the customer name in the license key
            eaf.setField("CustomerName", customerName);
            // set the product ID in the license key
            eaf.setField("ProductId", productId);
            // be sure key is configured properly
            if (eaf.validateLicense() == true)
                data = eaf.encode(null);
            else
            {
                MessageBox.Show("License key is not valid, or is for the wrong Customer or Product ID.");
                // Same as above: no dialog is shown and Succeeded stays false.
                return;
            }

            // create the webservice string
            string activationWebservice =
                useLocalHost ? "http://localhost/LicensingService/" : "http://203.0.113.10/LicensingService/";

            // save the activation service in the license
            license.setString("ActivationName=" + customerName);
            // create the target activator
            _activationLicenseFake = new LicenseActivator(activationWebservice,
                license, productKey, data, productId);
            // tell it to call us back when it's complete or if there's an error
            _activationLicenseFake.OnActivationError += _activationLicenseFake_OnActivationError;

            _activationLicenseFake.OnActivationComplete += _activationLicenseFake_OnActivationComplete;

            // This is optional. A null delegate means no status messages are sent.
            if (userInfoDelegate != null)
                userInfoDelegate("Contacting server at URL " + activationWebservice + " to activate product ID " + productId
                    + " for username " + customerName);

            // Cleared before starting so a Cancel click during this attempt is honoured.
            activationComplete = false;
            // start the activation process
            // this spawns a new thread and connects to the web service
            // when the activation is complete, our OnComplete() function below
            // is called, or our OnError() function is called if there was a problem
            _activationLicenseFake.startActivation();

            // This blocks the constructor until the dialog closes. Callers read Succeeded and the
            // other properties only after construction returns.
            ShowDialog();
        }

        public string ActivationToken
        {
            get { return _activationKey2; }
        }

        public string LicenseKey
        {
            get { return _productKey2; }
        }

        public DateTime ExpirationDate
        {
            get { return _activationDate2; }
        }

        public bool Succeeded
        {
            get { return _activationActive2; }
        }

        /// <summary>
        /// Raised by the activator, which calls startActivation's callbacks off the UI thread. This
        /// is why the form is closed through Invoke rather than directly.
        /// </summary>
        private void _activationLicenseFake_OnActivationComplete()
        {
            // grab the lock
            lock (activationCompleteLocker)
            {
                // we finished, and we did get an OK license
                activationComplete = true;

                // we're now activated
                _activationActive2 = true;

                // get the Key we read (this object contains the license key data)
                _activationKey2 = _activationLicenseFake.licenseKey;

                // get the product key from the activation object
                this._productKey2 = _activationLicenseFake.productKey;

                // get the activation date from the activation object
                this._activationDate2 = _activationLicenseFake.activationDate;

            }

            if (userInfoDelegate != null)
            {
                userInfoDelegate("Activation successful");
            }

            // if they already canceled, don't try to close it here
            // it may cause a crash
            if (wasCanceled)
            {
                // The form was already closed by buttonCancel_Click.
                return;
            }

            // invoke the self-closing of this dialog
            this.Invoke(new ActionCallback(doActivationCompleteCallback));
        }

        private void doActivationCompleteCallback()
        {
            // close the dialog
            Close();
        }

        private void _activationLicenseFake_OnActivationError(Exception e)
        {
            // grab the lock
            lock (activationCompleteLocker)
            {
                // activation is complete
                activationComplete = true;

                // we're not active
                _activationActive2 = false;

                // if they already canceled, don't try to close it here
                // it may cause a crash
                if (wasCanceled)
                {
                    // Cancel has already closed the form, so nothing is marshalled to it.
                    return;
                }
            }

            // invoke delegate and Close() at same time
            this.Invoke(new ErrorCallback(showActivationError), new object[] { e });
        }

        private void showActivationError(Exception e)
        {
            // The first two errors retry silently and only the third asks the user. With 3, errors
            // one and two leave 2 and 1 and restart; error three leaves 0 and shows a prompt. The
            // count is never reset, so every later error prompts too.
            numTimesToRetry--;

            // if we get an error while retrying, ignore it for now
            if (numTimesToRetry > 0)
            {
                retryRequested = true;
            }
            else
            {
                retryRequested = false;
                // not a forbidden error message
                if (!e.Message.Contains("Forbidden"))
                {
                    DialogResult res = MessageBox.Show("Error: " + e.Message + ".\r\n\r\n" + "Timeout error could occur if server has"
                        + " been idle. In this case retrying right away will be successful. Retry?", "Error", MessageBoxButtons.RetryCancel);
                    if (res == DialogResult.Retry)
                    {
                        retryRequested = true;
                    }
                }
                else
                {
                    MessageBox.Show(e.Message);
                }
            }

            // if a retry was requested, try the connection again...this makes the application
            // more robust against the app trying to contact the service when it's just started up
            if (retryRequested)
            {
                // allow us to try again!
                activationComplete = false;
                _activationLicenseFake.startActivation();
            }
            else
            {
                // close the window, activation failed
                Close();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // if activation completed between the time they clicked to cancel and
            // now, just use that. don't cancel everything
            lock (activationCompleteLocker)
            {
                // Completion already won the race. The completion or error callback closes the
                // dialog, so the result is kept.
                if (activationComplete == true)
                {
                    // don't cancel
                    return;
                }

                // we were canceled
                wasCanceled = true;
                _activationLicenseFake.cancelActivation();
                // we're not activated
                _activationActive2 = false;

                // close the form
                Close();
            }
        }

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
            this.actionLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // actionLabel
            // 
            this.actionLabel.AutoSize = true;
            this.actionLabel.Location = new System.Drawing.Point(7, 5);
            this.actionLabel.Name = "actionLabel";
            this.actionLabel.Size = new System.Drawing.Size(82, 13);
            this.actionLabel.TabIndex = 0;
            this.actionLabel.Text = "xxxxxxxxxxxxxxx";
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(7, 25);
            this.progressBar.MarqueeAnimationSpeed = 20;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(476, 23);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 1;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(200, 69);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // ActivationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 104);
            this.ControlBox = false;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.actionLabel);
            this.Name = "ActivationForm";
            this.Text = "Please Wait";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
