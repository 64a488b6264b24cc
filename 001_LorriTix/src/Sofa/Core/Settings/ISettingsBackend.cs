namespace Sofa.Core.Settings
{
    /// <summary>Where named settings live: each name holds one JSON text.</summary>
    public interface ISettingsBackend
    {
        /// <summary>A short description of the store, for messages and logs.</summary>
        string Describe();

        /// <summary>The JSON stored under <paramref name="name"/>, or null when there is none.</summary>
        string Read(string name);

        void Write(string name, string json);
    }
}
