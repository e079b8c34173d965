// Stand-in for the client library of the online licensing service (licence info, key validator,
// activator), which can't be had here. The activation service is a licence server: this stand-in
// contacts no server and always refuses, by raising OnActivationError on the caller's
// synchronization context (the activation dialog's message loop). Only the members the program
// calls are here.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Licensing
{
    /// <summary>Named values of a licence, as set before activation.</summary>
    public class LicenseInfo
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public bool valueExists(string name)
        {
            return values.ContainsKey(name);
        }

        /// <summary>Sets an integer value; format and bit width are the licence's layout of it.</summary>
        public void setValue(string name, Enum format, int bits, int value)
        {
            values[name] = value.ToString();
        }

        /// <summary>Sets a value given as "Name=Value".</summary>
        public void setString(string assignment)
        {
            int split = assignment.IndexOf('=');
            if (split < 0)
                throw new ArgumentException("expected Name=Value", "assignment");
            values[assignment.Substring(0, split)] = assignment.Substring(split + 1);
        }

        internal IEnumerable<KeyValuePair<string, string>> Values
        {
            get { return values; }
        }
    }

    /// <summary>A product key with the fields the activation request carries.</summary>
    public class LicenseValidator
    {
        private readonly LicenseInfo license;
        private readonly string key;
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        public LicenseValidator(LicenseInfo license, string key)
        {
            if (license == null)
                throw new ArgumentNullException("license");
            this.license = license;
            this.key = key;
        }

        public void setField(string name, string value)
        {
            fields[name] = value;
        }

        public void setField(string name, int value)
        {
            fields[name] = value.ToString();
        }

        /// <summary>True when there is a key and a customer name to send.</summary>
        public bool validateLicense()
        {
            string customer;
            return !string.IsNullOrEmpty(key) && fields.TryGetValue("CustomerName", out customer) && !string.IsNullOrEmpty(customer);
        }

        /// <summary>The activation request: key, fields and licence values as name=value lines, then extra.</summary>
        public byte[] encode(byte[] extra)
        {
            StringBuilder text = new StringBuilder("Key=" + key + "\n");
            foreach (KeyValuePair<string, string> field in fields)
                text.Append(field.Key).Append('=').Append(field.Value).Append('\n');
            foreach (KeyValuePair<string, string> value in license.Values)
                text.Append(value.Key).Append('=').Append(value.Value).Append('\n');
            byte[] request = Encoding.UTF8.GetBytes(text.ToString());
            if (extra == null)
                return request;
            byte[] all = new byte[request.Length + extra.Length];
            request.CopyTo(all, 0);
            extra.CopyTo(all, request.Length);
            return all;
        }
    }

    /// <summary>Asks the activation service for an activation; here always refused.</summary>
    public class LicenseActivator
    {
        public delegate void ErrorHandler(Exception error);
        public delegate void CompleteHandler();

        public event ErrorHandler OnActivationError;
        public event CompleteHandler OnActivationComplete;

        public string licenseKey;
        public string productKey;
        public DateTime activationDate;

        private readonly string serviceUrl;
        private volatile bool canceled;

        public LicenseActivator(string serviceUrl, LicenseInfo license, string key, byte[] request, int productId)
        {
            this.serviceUrl = serviceUrl;
            productKey = key;
        }

        /// <summary>Answers later, on the caller's context when it has one, as a network reply would.</summary>
        public void startActivation()
        {
            canceled = false;
            SynchronizationContext context = SynchronizationContext.Current;
            if (context != null)
                context.Post(state => Refuse(), null);
            else
                ThreadPool.QueueUserWorkItem(state => Refuse());
        }

        public void cancelActivation()
        {
            canceled = true;
        }

        private void Refuse()
        {
            ErrorHandler handler = OnActivationError;
            if (!canceled && handler != null)
                handler(new Exception("Activation refused by " + serviceUrl + ": (403) Forbidden. No licensing service is available to this program."));
        }
    }

    public static class ProgressReporter
    {
        public delegate void StatusCallback(string status);
    }
}
