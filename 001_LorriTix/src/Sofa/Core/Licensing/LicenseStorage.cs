namespace Sofa.Core.Licensing
{
    /// <summary>Where the licence file text is kept (for PDM+: the vault dictionary).</summary>
    public interface ILicenseStorage
    {
        /// <summary>The stored licence text, or null/empty when none is stored.</summary>
        string Load();
        void Save(string licenseFile);
        void Delete();
    }

    /// <summary>Named trial values, kept beside the licence.</summary>
    public interface ITrialStorage
    {
        string Read(string name);
        void Write(string name, string value);
    }

    /// <summary>Where a licence stands. Each member has a text key <c>License.State.&lt;member&gt;</c>.</summary>
    public enum LicenseState
    {
        /// <summary>No licence and no trial stored.</summary>
        NotLicensed,
        /// <summary>A verified trial within its term.</summary>
        Trial,
        /// <summary>A verified licence within its term.</summary>
        Licensed,
        /// <summary>A verified licence past its end date, within the grace period; its products stay on.</summary>
        Grace,
        /// <summary>A verified licence or trial past its term (and grace).</summary>
        Expired,
        /// <summary>A stored text that fails verification or belongs to another product family, scope or binding.</summary>
        Invalid,
    }
}
