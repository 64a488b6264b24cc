using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Sofa.Core.Logging;

namespace Sofa.Core.Licensing
{
    /// <summary>
    /// Evaluates the stored licence of one product family and scope, and answers which products it
    /// enables. A licence text is <c>base64(payload JSON).base64(signature)</c>: an RSA (SHA-256, PKCS#1)
    /// signature by the maker over the payload, checked against the maker's public key. No trial is started
    /// here: a trial exists only as a signed text in the trial storage.
    /// </summary>
    public sealed class LicenseManager
    {
        /// <summary>
        /// The maker's RSA public key (.NET XML form). It is not part of this code; with the placeholder
        /// every signature check fails, so every licence and trial text is refused.
        /// </summary>
        private const string PublicKeyXml = "<LICENSE_PUBLIC_KEY_XML>";

        /// <summary>Days a verified licence keeps its products on after its end date.</summary>
        private const int GraceDays = 14;

        /// <summary>Name of the trial text in the trial storage.</summary>
        private const string TrialName = "license";

        private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

        private readonly string _family;
        private readonly string _scope;
        private readonly ILicenseStorage _storage;
        private readonly ITrialStorage _trial;
        private readonly Func<string> _bindingId;
        private readonly string _version;
        private readonly object _sync = new object();
        private DateTime _evaluatedUtc = DateTime.MinValue;
        private int _refreshing;

        public LicenseManager(string family, string scope, ILicenseStorage storage, ITrialStorage trial,
                              Func<string> bindingId, string version)
        {
            _family = family;
            _scope = scope;
            _storage = storage;
            _trial = trial;
            _bindingId = bindingId;
            _version = version;
        }

        public LicenseState State { get; private set; } = LicenseState.NotLicensed;

        /// <summary>The verified licence or trial; null when none verified.</summary>
        public LicenseInfo Info { get; private set; }

        /// <summary>Reads the licence (or, without one, the trial) from the storage and evaluates it.</summary>
        public void Evaluate()
        {
            LicenseState state;
            LicenseInfo info = null;
            try
            {
                string text = _storage?.Load();
                if (string.IsNullOrWhiteSpace(text)) text = _trial?.Read(TrialName);
                state = string.IsNullOrWhiteSpace(text) ? LicenseState.NotLicensed : Check(text, out info);
            }
            catch (Exception ex)
            {
                // A storage that cannot be read leaves the last evaluation in place.
                Log.Error("Licence " + _family + ": storage not readable", ex);
                lock (_sync) _evaluatedUtc = DateTime.UtcNow;
                return;
            }
            lock (_sync)
            {
                State = state;
                Info = info;
                _evaluatedUtc = DateTime.UtcNow;
            }
            Log.Info("Licence " + _family + "/" + _scope + " " + _version + ": " + state);
        }

        /// <summary>Evaluates again on a worker thread when the last evaluation is older than an hour.</summary>
        public void RefreshInBackgroundIfDue()
        {
            lock (_sync)
            {
                if (DateTime.UtcNow - _evaluatedUtc < RefreshInterval) return;
            }
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Evaluate(); }
                finally { Interlocked.Exchange(ref _refreshing, 0); }
            });
        }

        /// <summary>True when the licence (or trial) is in force and lists <paramref name="productCode"/>.</summary>
        public bool IsEnabled(string productCode)
        {
            RefreshInBackgroundIfDue();
            lock (_sync)
            {
                return productCode != null && Info != null && InForce(State)
                       && Info.Products.Any(p => string.Equals(p, productCode, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Stores a licence file's text if it verifies and is in force for this family, scope and binding,
        /// then evaluates again. Returns false, storing nothing, otherwise.
        /// </summary>
        public bool Install(string licenseText)
        {
            var state = Check(licenseText, out _);
            if (!InForce(state))
            {
                Log.Warn("Licence " + _family + ": file refused (" + state + ")");
                return false;
            }
            _storage.Save(licenseText.Trim());
            Evaluate();
            return true;
        }

        /// <summary>Deletes the stored licence and evaluates again.</summary>
        public void Remove()
        {
            _storage.Delete();
            Evaluate();
        }

        /// <summary>Evaluates one licence text; <paramref name="info"/> is set only when it verifies.</summary>
        private LicenseState Check(string text, out LicenseInfo info)
        {
            info = null;
            string[] parts = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Split('.');
            byte[] payload, signature;
            try
            {
                if (parts.Length != 2) return LicenseState.Invalid;
                payload = Convert.FromBase64String(parts[0]);
                signature = Convert.FromBase64String(parts[1]);
            }
            catch (FormatException) { return LicenseState.Invalid; }
            if (!Verify(payload, signature)) return LicenseState.Invalid;

            LicenseInfo p;
            try { p = JsonConvert.DeserializeObject<LicenseInfo>(Encoding.UTF8.GetString(payload)); }
            catch (JsonException) { return LicenseState.Invalid; }
            if (p == null || !Same(p.Family, _family) || !Same(p.Scope, _scope) || !Same(p.Binding, _bindingId?.Invoke()))
                return LicenseState.Invalid;
            if (p.Products == null) p.Products = new System.Collections.Generic.List<string>();
            info = p;
            DateTime today = DateTime.Today;
            if (p.Expires == null || today <= p.Expires.Value.Date) return p.Trial ? LicenseState.Trial : LicenseState.Licensed;
            if (!p.Trial && today <= p.Expires.Value.Date.AddDays(GraceDays)) return LicenseState.Grace;
            return LicenseState.Expired;
        }

        /// <summary>True for the states whose products are on: licensed, grace and trial.</summary>
        private static bool InForce(LicenseState s) => s == LicenseState.Licensed || s == LicenseState.Grace || s == LicenseState.Trial;

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Checks the maker's signature over the payload.</summary>
        private static bool Verify(byte[] payload, byte[] signature)
        {
            try
            {
                var x = XElement.Parse(PublicKeyXml);
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String((string)x.Element("Modulus")),
                        Exponent = Convert.FromBase64String((string)x.Element("Exponent")),
                    });
                    return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                // No usable public key, or a signature that cannot be checked: nothing verifies.
                return false;
            }
        }
    }
}
