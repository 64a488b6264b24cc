/*
 * Moves selected vault files to a chosen state on behalf of a permitted user. The work runs either
 * in a second login under stored admin credentials or, when those cannot be read, in the current
 * user's own session if that user is an admin. Run checks permission, resolves credentials, offers
 * target states built from the selection's transitions plus every vault state, asks for a target,
 * a comment and an optional undo-checkout, and then hands the files to Execute inside a JobRunner
 * job. Execute reloads each file through the admin session, skips or unlocks files as configured,
 * changes the state and always writes one audit record. A second session is released after the
 * job; ctx.Vault is never released here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Admin Access — yönetici geçişi ("state override").
    /// Seçili dosyalar, kayıtlı yönetici hesabıyla açılan ayrı bir oturumda (kimlik bilgisi yoksa yöneticinin kendi
    /// oturumunda) hedef state'e geçirilir; gerekirse check-out geri alınır ve her dosya için denetim kaydı yazılır.
    /// </summary>
    internal static class VtAdminTransition
    {
        /// <summary>Tanımlı kullanıcı/gruplarla (tanım yoksa tüm yöneticiler) geçiş yapılabilir mi.</summary>
        public static bool IsAllowed(IEdmVault5 v, VtAdminSettings a)
        {
            // A rule exists when either list has entries; with both null or empty, only vault
            // admins pass.
            bool rule = (a.AllowedUsers != null && a.AllowedUsers.Count > 0) || (a.AllowedGroups != null && a.AllowedGroups.Count > 0);
            return rule ? PdmVault.IsAllowed(v, a.AllowedUsers, a.AllowedGroups) : PdmVault.IsAdmin(v);
        }

        public static IEdmVault5 OpenAdminSession(string vaultName, string user, string password)
        {
            // A separate vault object is used for the admin login, and every failure path below
            // releases it before throwing so the COM object is not left alive.
            IEdmVault5 av = PdmFiles.CreateVault();
            try { av.Login(user, password, vaultName); }
            catch { Release(av); throw; }
            // Login can return without throwing and still leave the object logged out, so this is
            // checked separately.
            if (!av.IsLoggedIn) { Release(av); throw new InvalidOperationException("Login failed"); }
            // A missing user name becomes "", which never equals the non-empty user name from
            // TryCredentials, so that case is also rejected.
            string got = ((IEdmUserMgr5)av).GetLoggedInUser()?.Name ?? "";
            if (!string.Equals(got, user, StringComparison.OrdinalIgnoreCase))
            {
                // Oturum beklenen hesapla açılmadıysa kullanılmaz.
                Release(av);
                throw new InvalidOperationException("Second session is logged in as '" + got + "', expected '" + user + "'. Run from a process without an existing session for this vault.");
            }
            return av;
        }

        public static void Release(IEdmVault5 av)
        {
            // Swallows release errors so a call from a finally block cannot replace an exception
            // already in flight; a null argument does nothing.
            try { if (av != null) Marshal.FinalReleaseComObject(av); } catch { }
        }

        /// <summary>Kayıtlı, şifrelenmiş kimlik bilgisini çözer; yoksa false.</summary>
        public static bool TryCredentials(IEdmVault5 v, VtAdminSettings a, out string user, out string password)
        {
            password = null;
            // Both values are decrypted with the vault name as the second argument. The method
            // returns true only when the user name decrypts and is non-empty and the password also
            // decrypts.
            if (!VtCrypto.TryUnprotect(a.User, v.Name, out user) || string.IsNullOrEmpty(user)) return false;
            return VtCrypto.TryUnprotect(a.Password, v.Name, out password);
        }

        public static void Run(PdmContext ctx, VtSettings settings)
        {
            var a = settings.Admin;
            if (!IsAllowed(ctx.Vault, a)) { Msg.Warn(L.T("VT.Admin.NotAllowed")); return; }
            // Kimlik bilgisi yoksa yalnız bir yönetici, kendi oturumunda geçiş yapabilir.
            string user, password;
            // With no usable credentials, ownSession is true and user is replaced by the current
            // user's name, so the summary and the audit record show who really acted.
            bool ownSession = !TryCredentials(ctx.Vault, a, out user, out password);
            if (ownSession)
            {
                if (!PdmVault.IsAdmin(ctx.Vault)) { Msg.Warn(L.T("VT.Admin.NoCredentials")); return; }
                user = PdmVault.CurrentUser(ctx.Vault).Name;
            }

            var items = VtPdm.ResolveFiles(ctx.Vault, ctx.Data, true);
            if (items.Count == 0) { Msg.Info(L.T("Pdm.NoSelection")); return; }

            // Hedef state listesi: seçili dosyaların geçiş hedefleri, ardından vault'taki diğer state'ler.
            var states = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // Only the first 500 selected files are checked for outgoing transitions, which caps
            // the work on large selections; a file that throws is simply skipped.
            foreach (var it in items.Take(500))
            {
                try
                {
                    var cur = it.Item1.CurrentState;
                    if (cur == null) continue;
                    var pos = cur.GetFirstTransitionPosition(true);
                    // GetNextTransition advances pos, and the loop ends once the position is null
                    // or IsNull.
                    while (pos != null && !pos.IsNull)
                    {
                        string to = cur.GetNextTransition(pos)?.ToState?.Name;
                        if (!string.IsNullOrEmpty(to)) states.Add(to);
                    }
                }
                catch { }
            }
            // The sorted set yields unique transition targets in case-insensitive order; vault
            // states not already present are then appended in StateNames order. For example,
            // targets {B, A} plus vault states A, B, C give A, B, C with only C appended.
            var options = states.ToList();
            foreach (string s in PdmVault.StateNames(ctx.Vault)) if (!options.Contains(s, StringComparer.CurrentCultureIgnoreCase)) options.Add(s);

            // A file whose IsLocked throws is counted as not locked.
            int locked = items.Count(i => { try { return i.Item1.IsLocked; } catch { return false; } });
            var fields = new List<FormField>();
            fields.Add(new FormField { Label = L.F("VT.Admin.Summary", items.Count, locked, user), Kind = FieldKind.Note });
            // The combo is editable, so a state name not in the list can be typed; the default is
            // the first option, or "" if there are none.
            fields.Add(new FormField { Key = "state", Label = L.T("VT.Admin.TargetState"), Kind = FieldKind.EditableCombo, Options = options, Value = options.FirstOrDefault() ?? "", Required = true });
            fields.Add(new FormField { Key = "comment", Label = L.T("VT.Admin.Comment"), Kind = FieldKind.Multiline, Required = true });
            // The undo-checkout box is offered only when settings allow it and at least one
            // selected file is checked out.
            if (a.AllowUndoCheckOut && locked > 0)
                fields.Add(new FormField { Key = "undo", Label = L.T("VT.Admin.UndoCheckOut"), Kind = FieldKind.Check, Hint = L.T("VT.Admin.UndoCheckOutHint") });

            var f = FormDialog.Ask(L.T("VT.Admin.Title"), L.T("VT.Admin.Desc"), 620, fields.ToArray());
            if (f == null) return;
            string target = f["state"].Trim();
            // me is always the interactive user, even when another account performs the change;
            // both names go into every audit record.
            string me = PdmVault.CurrentUser(ctx.Vault).Name;
            // {User} is replaced before {Comment}, so a "{User}" typed inside the comment stays
            // literal. For example, the template "{User}: {Comment}" with user x and comment "
            // done " gives "x: done".
            string comment = (a.CommentTemplate ?? "{Comment}").Replace("{User}", me).Replace("{Comment}", f["comment"].Trim());
            bool undo = f.Checked("undo");
            if (!Msg.Confirm(L.F("VT.Admin.Confirm", items.Count, target))) return;

            JobRunner.Run(L.T("VT.Admin.Title"), j =>
            {
                IEdmVault5 av = null;
                try
                {
                    // The own-session path reuses ctx.Vault; otherwise a new login opens here,
                    // inside the job.
                    av = ownSession ? ctx.Vault : OpenAdminSession(ctx.Vault.Name, user, password);
                    j.Info(L.F("VT.Admin.SessionOpened", user));
                    Execute(ctx.Vault, av, user, me, items, target, comment, undo, a, ctx.ParentWnd, j);
                }
                catch (COMException ex) { j.Error(user, L.T("VT.Admin.LoginFailed") + " " + VtPdm.Describe(ex)); }
                finally { if (!ownSession) Release(av); }
                // Refreshes the user's session from the root folder so the new states become
                // visible; failures are ignored.
                try { ctx.Vault.RefreshFolder(ctx.Vault.RootFolderPath); } catch { }
            }, false, ctx.ParentWindow);
            // Logs only the request (who, which target, how many files), not the per-file
            // outcomes.
            Log.Info("VaultTools yönetici geçişi: " + me + " → " + target + " (" + items.Count + " dosya)");
        }

        internal static void Execute(IEdmVault5 userVault, IEdmVault5 adminVault, string adminUser, string me, IList<(IEdmFile5, int)> items,
            string target, string comment, bool undo, VtAdminSettings a, int hwnd, JobContext j)
        {
            // Total is the file count; each iteration calls Step once in its finally block,
            // including for skipped or failed files.
            j.Total = items.Count;
            foreach (var it in items)
            {
                IEdmFile5 file = it.Item1;
                int folderId = it.Item2;
                j.Check();
                // The record is filled before any work, so even a file that fails early is audited
                // with its ID, target and comment.
                var rec = new VtAuditEntry { Vault = userVault.Name, User = me, AdminAccount = adminUser, FileId = file.ID, ToState = target, Comment = comment };
                string label = file.Name;
                try
                {
                    // If GetLocalPath throws, the label stays as the bare file name.
                    label = file.GetLocalPath(folderId);
                    rec.Path = label;
                    // Reloading the file by ID through adminVault makes the state change run with
                    // that session's rights. Refresh reads the current state instead of a value
                    // cached at selection time.
                    var f = (IEdmFile5)adminVault.GetObject(EdmObjectType.EdmObject_File, file.ID);
                    f.Refresh();
                    rec.FromState = f.CurrentState?.Name;
                    // The comparison ignores case. continue still runs the finally block, so a
                    // skipped file is audited and stepped.
                    if (string.Equals(rec.FromState, target, StringComparison.OrdinalIgnoreCase)) { j.Skip(label, L.T("VT.Admin.AlreadyInState")); rec.Result = "Skipped: already in state"; continue; }

                    if (f.IsLocked)
                    {
                        // Produces "user@computer", with "?" when no lock owner name is available.
                        string who = (f.LockedByUser?.Name ?? "?") + "@" + f.LockedOnComputer;
                        if (!undo) { j.Skip(label, L.F("VT.Admin.Locked", who)); rec.Result = "Skipped: locked by " + who; continue; }
                        // Undoing the checkout discards the lock holder's checkout. The following
                        // Refresh makes ChangeState see the unlocked file.
                        f.UndoLockFile(hwnd, false);
                        j.Warn(label, L.F("VT.Admin.UndoneCheckOut", who));
                        f.Refresh();
                    }

                    object to = target;
                    // The target state is passed by name, boxed in an object passed by ref, with
                    // the folder id from the selection.
                    f.ChangeState(ref to, folderId, comment, hwnd, 0);
                    rec.Result = "OK";
                    j.Ok(label, (rec.FromState ?? "?") + " → " + target);
                }
                catch (Exception ex) { rec.Result = "Error: " + VtPdm.Describe(ex); j.Error(label, VtPdm.Describe(ex)); }
                finally { VtPdm.Audit(userVault, a.AuditToVault, a.AuditToFile, rec); j.Step(file.Name); }
            }
        }
    }
}
