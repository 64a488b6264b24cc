/*
 * Checks whether a file name already exists anywhere in the vault, leaving out one file by ID. The
 * check runs a recursive file-only search from the vault root and counts a hit only on an exact
 * case-insensitive name match.
 */
using System;
using EPDM.Interop.epdm;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    internal sealed class SfPdmVaultQuery : ISfVaultQuery
    {
        private readonly IEdmVault5 _v;
        public SfPdmVaultQuery(IEdmVault5 v) { _v = v; }

        public bool FileNameExists(string fileName, int exceptFileId)
        {
            try
            {
                IEdmSearch5 s = ((IEdmVault7)_v).CreateSearch();
                s.FileName = fileName; s.FindFiles = true; s.FindFolders = false; s.Recursive = true;
                // The search starts at the vault root and is recursive, so every folder is
                // checked.
                s.StartFolderID = ((IEdmVault7)_v).RootFolderID;
                IEdmSearchResult5 hit = s.GetFirstResult();
                while (hit != null)
                {
                    // The file with exceptFileId, such as the file being renamed, is never counted
                    // as a clash with itself.
                    if (hit.ID != exceptFileId
                        && string.Equals(hit.Name, fileName, StringComparison.OrdinalIgnoreCase)) return true;
                    hit = s.GetNextResult();
                }
            }
            catch (Exception ex)
            {
                Sofa.Core.Logging.Log.Warn("SerialForge kasa araması başarısız: " + ex.Message);
                // An unanswered search is no proof that the name is free.
                throw;
            }
            return false;
        }
    }
}
