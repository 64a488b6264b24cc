using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Sofa.Core.Localization;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>ProjectHub metinleri ve hata iletileri.</summary>
    internal static class PhText
    {
        /// <summary>Embedded name of the shared ProjectHub table, in the add-in and in the app.</summary>
        public const string BaseName = "Sofa.ProjectHub.i18n";

        /// <summary>Registers the ProjectHub table, then the given one (the app's own table) when there is one.</summary>
        public static void Register(Assembly assembly, string baseName = null)
        {
            L.Register(assembly, BaseName);
            if (!string.IsNullOrEmpty(baseName)) L.Register(assembly, baseName);
        }

        /// <summary>A message for the user: ProjectHub's own errors as they are, vault errors described.</summary>
        public static string Error(Exception ex)
        {
            while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null) ex = ex.InnerException;
            if (ex == null) return "";
            return ex is COMException ? PdmVault.Describe(ex) : ex.Message;
        }
    }

    /// <summary>Kullanıcıya gösterilecek metinle ProjectHub hatası.</summary>
    internal sealed class PhException : Exception
    {
        public PhException(string message) : base(message) { }
    }
}
