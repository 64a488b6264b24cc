/*
 * Stores ProjectHub data in SQL Server under the [ph] schema. Install uses an admin connection to
 * create the database, the login, the schema, a role and the database user. Save upserts the
 * project row by vault and folder and replaces its value rows, all in one transaction. Read loads
 * the rows and their values with two queries that share the same WHERE text. SaveScan and
 * LogExports append history rows. Each public call opens and disposes its own connection from the
 * stored connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// ProjectHub'ın SQL Server deposu (şema [ph]): proje kaydı ve kart değerleri, tarama geçmişi,
    /// çıktı günlüğü. Her değer parametre olarak gider.
    /// </summary>
    internal sealed class PhRepository
    {
        /// <summary>
        /// Each statement checks for the object first, so running the script again leaves existing
        /// tables and their data as they are, and it never alters a table that already exists. Save
        /// relies on the UNIQUE (VaultName, FolderId) constraint to find a project by its folder.
        /// Because of the ON DELETE CASCADE links, deleting a project also removes its values, its
        /// scans, the scan items (through the scans) and its export rows.
        /// </summary>
        private const string Ddl =
"IF SCHEMA_ID(N'ph') IS NULL EXEC(N'CREATE SCHEMA [ph]');\r\n" +
"IF OBJECT_ID(N'[ph].[Projects]', N'U') IS NULL\r\n" +
"    CREATE TABLE [ph].[Projects] (\r\n" +
"        Id                 INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PhProjects PRIMARY KEY,\r\n" +
"        VaultName          NVARCHAR(128)  NOT NULL,\r\n" +
"        FolderId           INT            NOT NULL,\r\n" +
"        FolderPath         NVARCHAR(1000) NULL,\r\n" +
"        Code               NVARCHAR(200)  NULL,\r\n" +
"        Name               NVARCHAR(400)  NULL,\r\n" +
"        MainAssemblyFileId INT            NOT NULL CONSTRAINT DF_PhProjects_Main DEFAULT (0),\r\n" +
"        MainAssemblyPath   NVARCHAR(1000) NULL,\r\n" +
"        CreatedBy          NVARCHAR(128)  NULL,\r\n" +
"        CreatedAt          DATETIME2(0)   NULL,\r\n" +
"        LastScanAt         DATETIME2(0)   NULL,\r\n" +
"        CONSTRAINT UQ_PhProjects_Folder UNIQUE (VaultName, FolderId));\r\n" +
"IF OBJECT_ID(N'[ph].[ProjectValues]', N'U') IS NULL\r\n" +
"    CREATE TABLE [ph].[ProjectValues] (\r\n" +
"        ProjectId INT NOT NULL CONSTRAINT FK_PhValues_Project REFERENCES [ph].[Projects](Id) ON DELETE CASCADE,\r\n" +
"        [Key]     NVARCHAR(100)  NOT NULL,\r\n" +
"        [Value]   NVARCHAR(4000) NULL,\r\n" +
"        CONSTRAINT PK_PhProjectValues PRIMARY KEY (ProjectId, [Key]));\r\n" +
"IF OBJECT_ID(N'[ph].[Scans]', N'U') IS NULL\r\n" +
"    CREATE TABLE [ph].[Scans] (\r\n" +
"        Id        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PhScans PRIMARY KEY,\r\n" +
"        ProjectId INT NOT NULL CONSTRAINT FK_PhScans_Project REFERENCES [ph].[Projects](Id) ON DELETE CASCADE,\r\n" +
"        ScannedAt DATETIME2(0) NOT NULL,\r\n" +
"        FileCount INT NOT NULL);\r\n" +
"IF OBJECT_ID(N'[ph].[ScanItems]', N'U') IS NULL\r\n" +
"    CREATE TABLE [ph].[ScanItems] (\r\n" +
"        ScanId        INT NOT NULL CONSTRAINT FK_PhItems_Scan REFERENCES [ph].[Scans](Id) ON DELETE CASCADE,\r\n" +
"        Seq           INT NOT NULL,\r\n" +
"        FileId        INT NOT NULL,\r\n" +
"        FolderId      INT NOT NULL,\r\n" +
"        Path          NVARCHAR(1000) NULL,\r\n" +
"        Kind          NVARCHAR(20)   NULL,\r\n" +
"        Quantity      INT NOT NULL,\r\n" +
"        Configuration NVARCHAR(200)  NULL,\r\n" +
"        State         NVARCHAR(200)  NULL,\r\n" +
"        Revision      NVARCHAR(50)   NULL,\r\n" +
"        Version       INT NOT NULL,\r\n" +
"        CheckedOutBy  NVARCHAR(200)  NULL,\r\n" +
"        InProject     BIT NOT NULL,\r\n" +
"        Outputs       NVARCHAR(1000) NULL,\r\n" +
"        CONSTRAINT PK_PhScanItems PRIMARY KEY (ScanId, Seq));\r\n" +
"IF OBJECT_ID(N'[ph].[Exports]', N'U') IS NULL\r\n" +
"    CREATE TABLE [ph].[Exports] (\r\n" +
"        Id         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PhExports PRIMARY KEY,\r\n" +
"        ProjectId  INT NOT NULL CONSTRAINT FK_PhExports_Project REFERENCES [ph].[Projects](Id) ON DELETE CASCADE,\r\n" +
"        UserName   NVARCHAR(128)  NULL,\r\n" +
"        ExportedAt DATETIME2(0)   NOT NULL,\r\n" +
"        SourcePath NVARCHAR(1000) NULL,\r\n" +
"        Format     NVARCHAR(50)   NULL,\r\n" +
"        OutputPath NVARCHAR(1000) NULL,\r\n" +
"        Ok         BIT NOT NULL,\r\n" +
"        Error      NVARCHAR(2000) NULL);\r\n";

        /// <summary>
        /// The column order fixes the ordinals that Read uses, from 0 for Id to 8 for LastScanAt.
        /// Code and Name are not selected here; Read fills them from the ProjectValues rows.
        /// </summary>
        private const string ProjectColumns =
            "p.Id, p.VaultName, p.FolderId, p.FolderPath, p.MainAssemblyFileId, p.MainAssemblyPath, p.CreatedBy, p.CreatedAt, p.LastScanAt";

        private readonly string _cs;

        public PhRepository(string connectionString) { _cs = connectionString; }

        /// <summary>
        /// Runs the whole DDL as a single batch on a new connection.
        /// </summary>
        public void EnsureSchema() { Run(Ddl); }

        /// <summary>Sunucu sürüm metni.</summary>
        public string Test()
        {
            // Any connection or login failure surfaces as an exception from this call.
            using (var c = Open())
            using (var cmd = new SqlCommand("SELECT @@VERSION", c))
                return Convert.ToString(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Veritabanını, şemayı, rolü ve uygulama girişini yönetici bağlantısıyla kurar. Dönüş:
        /// üretilen parola; giriş korunduysa boş.
        /// </summary>
        public static string Install(string adminConnectionString, string database, string login, bool resetLogin)
        {
            // Stays "" when the login already exists and resetLogin is false. That empty result is
            // how a caller learns the login was kept.
            string password = "";
            using (var c = new SqlConnection(adminConnectionString))
            {
                c.Open();
                // CREATE DATABASE cannot take the name as a parameter. So the name is passed as
                // @db and wrapped with QUOTENAME inside a dynamic statement, and the statement
                // runs only when DB_ID finds no such database.
                Exec(c, null, "IF DB_ID(@db) IS NULL BEGIN DECLARE @s NVARCHAR(MAX) = N'CREATE DATABASE ' + QUOTENAME(@db); EXEC(@s); END",
                     P("@db", database));
                bool exists;
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.server_principals WHERE name = @login", c))
                {
                    cmd.Parameters.Add(P("@login", login));
                    exists = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
                // A new login and a requested reset both get a freshly generated password.
                // SUSER_ID picks CREATE or ALTER LOGIN, and QUOTENAME(@pwd, '''') puts the
                // password in single quotes with any inner quotes doubled.
                if (!exists || resetLogin)
                {
                    password = NewPassword();
                    Exec(c, null,
                        "DECLARE @s NVARCHAR(MAX) = CASE WHEN SUSER_ID(@login) IS NULL " +
                        "THEN N'CREATE LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = ' + QUOTENAME(@pwd, '''') " +
                        "ELSE N'ALTER LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = ' + QUOTENAME(@pwd, '''') END; EXEC(@s);",
                        P("@login", login), P("@pwd", password));
                }
            }
            // The same admin credentials, switched to the target database, are used for the schema
            // and the user setup.
            var inDb = new SqlConnectionStringBuilder(adminConnectionString) { InitialCatalog = database }.ConnectionString;
            // The schema must exist before the GRANT on SCHEMA::[ph] below.
            new PhRepository(inDb).EnsureSchema();
            using (var c = new SqlConnection(inDb))
            {
                c.Open();
                // Each step checks first, so Install can be run again: the user, the role and the
                // membership are created only when missing. Repeating the GRANT keeps the same
                // rights. The role gets SELECT, INSERT, UPDATE and DELETE on the [ph] schema only.
                Exec(c, null,
                    "IF USER_ID(@login) IS NULL BEGIN DECLARE @u NVARCHAR(MAX) = N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login); EXEC(@u); END;\r\n" +
                    "IF DATABASE_PRINCIPAL_ID(N'projecthub_role') IS NULL CREATE ROLE [projecthub_role];\r\n" +
                    "GRANT SELECT, INSERT, UPDATE, DELETE ON SCHEMA::[ph] TO [projecthub_role];\r\n" +
                    "IF IS_ROLEMEMBER(N'projecthub_role', @login) = 0 BEGIN DECLARE @m NVARCHAR(MAX) = N'ALTER ROLE [projecthub_role] ADD MEMBER ' + QUOTENAME(@login); EXEC(@m); END;",
                    P("@login", login));
            }
            return password;
        }

        public List<PhProject> GetProjects(string vault)
        {
            // Sorting happens in memory after the read, because Code and Name come from the value
            // rows that Read loads in its second query.
            return Read("WHERE p.VaultName = @vault", P("@vault", vault))
                .OrderBy(p => p.Code, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public PhProject GetByFolder(string vault, int folderId)
        {
            // The UNIQUE constraint allows at most one row. The result is null when the folder has
            // no registered project.
            return Read("WHERE p.VaultName = @vault AND p.FolderId = @folder", P("@vault", vault), P("@folder", folderId)).FirstOrDefault();
        }

        /// <summary>Kasa + klasöre göre ekler ya da günceller; Id'yi yazar.</summary>
        public void Save(PhProject project)
        {
            // The upsert and the value rewrite share one transaction, so a failure before Commit
            // leaves neither the row nor its values changed.
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // UPDLOCK with SERIALIZABLE locks the (VaultName, FolderId) key range from the
                // UPDATE until commit. A concurrent save of the same folder therefore waits
                // instead of inserting a second row. COALESCE keeps the first CreatedBy and
                // CreatedAt, and it keeps LastScanAt when @scan is null. A new row gets
                // SYSDATETIME() when CreatedAt is null.
                using (var cmd = new SqlCommand(
                    "UPDATE [ph].[Projects] WITH (UPDLOCK, SERIALIZABLE) SET FolderPath = @path, Code = @code, Name = @name,\r\n" +
                    "    MainAssemblyFileId = @mainId, MainAssemblyPath = @mainPath, CreatedBy = COALESCE(CreatedBy, @by),\r\n" +
                    "    CreatedAt = COALESCE(CreatedAt, @at), LastScanAt = COALESCE(@scan, LastScanAt)\r\n" +
                    "WHERE VaultName = @vault AND FolderId = @folder;\r\n" +
                    "IF @@ROWCOUNT = 0\r\n" +
                    "    INSERT INTO [ph].[Projects] (VaultName, FolderId, FolderPath, Code, Name, MainAssemblyFileId, MainAssemblyPath, CreatedBy, CreatedAt, LastScanAt)\r\n" +
                    "    VALUES (@vault, @folder, @path, @code, @name, @mainId, @mainPath, @by, COALESCE(@at, SYSDATETIME()), @scan);\r\n" +
                    "SELECT Id FROM [ph].[Projects] WHERE VaultName = @vault AND FolderId = @folder;", c, tx))
                {
                    cmd.Parameters.AddRange(new[]
                    {
                        P("@vault", project.VaultName), P("@folder", project.FolderId), P("@path", project.FolderPath),
                        P("@code", project.Code), P("@name", project.Name), P("@mainId", project.MainAssemblyFileId),
                        P("@mainPath", project.MainAssemblyPath), P("@by", project.CreatedBy), P("@at", project.CreatedAt),
                        P("@scan", project.LastScanAt)
                    });
                    // The closing SELECT returns the row's Id whether the row was updated or
                    // inserted, and that Id is written back to the project.
                    project.Id = Convert.ToInt32(cmd.ExecuteScalar());
                }
                // Values are replaced wholesale: all old rows are deleted, then only non-empty
                // values are inserted. A value cleared to "" therefore disappears from the table
                // and reads back as "" through PhProject.Get.
                Exec(c, tx, "DELETE FROM [ph].[ProjectValues] WHERE ProjectId = @id", P("@id", project.Id));
                foreach (var kv in project.Values.Where(kv => !string.IsNullOrEmpty(kv.Value)))
                    Exec(c, tx, "INSERT INTO [ph].[ProjectValues] (ProjectId, [Key], [Value]) VALUES (@id, @key, @value)",
                         P("@id", project.Id), P("@key", kv.Key), P("@value", kv.Value));
                tx.Commit();
            }
        }

        /// <summary>Kaydı siler (klasör ve kart kalır); geçmişi birlikte gider.</summary>
        public void Delete(int id) { Run("DELETE FROM [ph].[Projects] WHERE Id = @id", P("@id", id)); }

        /// <summary>Bir taramanın düz listesini geçmişe yazar ve son tarama zamanını günceller.</summary>
        public void SaveScan(PhProject project, List<PhBomNode> nodes)
        {
            // A single local timestamp is used for the scan row, for the project's LastScanAt
            // column and for the in-memory project, so all three agree.
            var now = DateTime.Now;
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                int scanId;
                using (var cmd = new SqlCommand(
                    "INSERT INTO [ph].[Scans] (ProjectId, ScannedAt, FileCount) VALUES (@id, @at, @count);\r\n" +
                    "UPDATE [ph].[Projects] SET LastScanAt = @at WHERE Id = @id;\r\n" +
                    "SELECT CAST(SCOPE_IDENTITY() AS INT);", c, tx))
                {
                    // FileCount is nodes.Count, which counts every entry of the list as given.
                    cmd.Parameters.AddRange(new[] { P("@id", project.Id), P("@at", now), P("@count", nodes.Count) });
                    // SCOPE_IDENTITY returns the Scans Id created by the INSERT in this batch. The
                    // UPDATE that runs in between inserts nothing, so it does not change that
                    // value.
                    scanId = Convert.ToInt32(cmd.ExecuteScalar());
                }
                // Seq numbers the items 1, 2, 3 and so on in list order. Together with ScanId it
                // forms the item key.
                int seq = 0;
                foreach (var n in nodes)
                {
                    // Outputs is flattened to text. For example, two formats A and B give
                    // "A=Current; B=Missing".
                    Exec(c, tx,
                        "INSERT INTO [ph].[ScanItems] (ScanId, Seq, FileId, FolderId, Path, Kind, Quantity, Configuration, State, Revision, Version, CheckedOutBy, InProject, Outputs)\r\n" +
                        "VALUES (@scan, @seq, @file, @folder, @path, @kind, @qty, @config, @state, @rev, @ver, @by, @in, @out)",
                        P("@scan", scanId), P("@seq", ++seq), P("@file", n.FileId), P("@folder", n.FolderId), P("@path", n.Path),
                        P("@kind", n.Kind.ToString()), P("@qty", n.Quantity), P("@config", n.Configuration), P("@state", n.State),
                        P("@rev", n.Revision), P("@ver", n.Version), P("@by", n.CheckedOutBy), P("@in", n.InProject),
                        P("@out", string.Join("; ", n.Outputs.Select(o => o.Key + "=" + o.Value.State))));
                }
                tx.Commit();
            }
            // The in-memory project is updated only after Commit has succeeded.
            project.LastScanAt = now;
        }

        /// <summary>
        /// All results go in through one transaction, and the server sets ExportedAt. A result
        /// without a job, or a job without a source or format, sends NULL through P.
        /// </summary>
        public void LogExports(PhProject project, string user, List<PhExportResult> results)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                foreach (var r in results)
                    Exec(c, tx,
                        "INSERT INTO [ph].[Exports] (ProjectId, UserName, ExportedAt, SourcePath, Format, OutputPath, Ok, Error)\r\n" +
                        "VALUES (@id, @user, SYSDATETIME(), @src, @format, @out, @ok, @err)",
                        P("@id", project.Id), P("@user", user), P("@src", r.Job?.Source?.Path), P("@format", r.Job?.Format?.Name),
                        P("@out", r.OutputPath), P("@ok", r.Ok), P("@err", r.Error));
                tx.Commit();
            }
        }

        /// <summary>
        /// The where text is appended to both queries, so it must refer to the Projects alias p.
        /// The second query joins Projects so that the same filter also selects the value rows.
        /// </summary>
        private List<PhProject> Read(string where, params SqlParameter[] ps)
        {
            var list = new List<PhProject>();
            var byId = new Dictionary<int, PhProject>();
            using (var c = Open())
            {
                using (var cmd = new SqlCommand("SELECT " + ProjectColumns + " FROM [ph].[Projects] p " + where, c))
                {
                    // A SqlParameter can belong to only one command's collection, so each query
                    // gets fresh copies of the parameters.
                    cmd.Parameters.AddRange(ps.Select(Copy).ToArray());
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            var p = new PhProject
                            {
                                Id = r.GetInt32(0), VaultName = r.GetString(1), FolderId = r.GetInt32(2),
                                FolderPath = Str(r, 3), MainAssemblyFileId = r.GetInt32(4), MainAssemblyPath = Str(r, 5),
                                CreatedBy = Str(r, 6), CreatedAt = Date(r, 7), LastScanAt = Date(r, 8)
                            };
                            list.Add(p);
                            // byId lets the second pass attach each value row to the project
                            // already read.
                            byId[p.Id] = p;
                        }
                }
                using (var cmd = new SqlCommand("SELECT v.ProjectId, v.[Key], v.[Value] FROM [ph].[ProjectValues] v " +
                                                "JOIN [ph].[Projects] p ON p.Id = v.ProjectId " + where, c))
                {
                    cmd.Parameters.AddRange(ps.Select(Copy).ToArray());
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            PhProject p;
                            // Value rows whose project was not read in the first pass are skipped.
                            if (byId.TryGetValue(r.GetInt32(0), out p)) p.Set(r.GetString(1), Str(r, 2));
                        }
                }
            }
            return list;
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private SqlConnection Open()
        {
            var c = new SqlConnection(_cs);
            c.Open();
            return c;
        }

        private void Run(string sql, params SqlParameter[] ps)
        {
            using (var c = Open()) Exec(c, null, sql, ps);
        }

        private static void Exec(SqlConnection c, SqlTransaction tx, string sql, params SqlParameter[] ps)
        {
            using (var cmd = new SqlCommand(sql, c, tx))
            {
                cmd.Parameters.AddRange(ps);
                cmd.ExecuteNonQuery();
            }
        }

        private static SqlParameter P(string name, object value)
        {
            // null becomes DBNull.Value, which is what makes the parameter send SQL NULL.
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Only the name and the value are copied, so the parameter type is inferred again from the
        /// value.
        /// </summary>
        private static SqlParameter Copy(SqlParameter p) { return new SqlParameter(p.ParameterName, p.Value); }

        private static string Str(IDataRecord r, int i) { return r.IsDBNull(i) ? null : r.GetString(i); }

        private static DateTime? Date(IDataRecord r, int i) { return r.IsDBNull(i) ? (DateTime?)null : r.GetDateTime(i); }

        /// <summary>
        /// Builds 24 characters, each one taken from a cryptographic random byte reduced modulo the
        /// alphabet length.
        /// </summary>
        private static string NewPassword()
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!#%*+-=?";
            var b = new byte[24];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return new string(b.Select(x => chars[x % chars.Length]).ToArray());
        }
    }

    /// <summary>SQL bağlantı metni ve parolasız özeti.</summary>
    internal static class PhSql
    {
        /// <summary>
        /// An explicit database argument overrides the settings, and a timeout of zero or less
        /// becomes 10 seconds.
        /// </summary>
        public static string ConnectionString(PhSqlSettings settings, string password, string database = null)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = (settings.Server ?? "").Trim(),
                InitialCatalog = (database ?? settings.Database ?? "").Trim(),
                IntegratedSecurity = settings.IntegratedSecurity,
                ConnectTimeout = settings.ConnectTimeout > 0 ? settings.ConnectTimeout : 10,
                ApplicationName = "PDM+ ProjectHub"
            };
            // The user name and password are set only for SQL authentication. With integrated
            // security the Windows account is used and the password is ignored.
            if (!settings.IntegratedSecurity) { b.UserID = settings.User ?? ""; b.Password = password ?? ""; }
            return b.ConnectionString;
        }

        public static string Describe(PhSqlSettings settings)
        {
            // The summary leaves the password out. It shows "Windows" for integrated security, and
            // otherwise "SQL: " followed by the user name.
            return settings.Server + " / " + settings.Database + " (" + (settings.IntegratedSecurity ? "Windows" : "SQL: " + settings.User) + ")";
        }
    }
}
