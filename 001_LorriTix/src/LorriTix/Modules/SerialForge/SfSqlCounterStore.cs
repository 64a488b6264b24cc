/*
 * Hands out counter numbers kept as rows in a SQL Server table, one row per counter, scope and
 * number, and also lets callers preview, register, release and list them. Allocate makes
 * concurrent callers on the same counter and scope wait on an application lock named from a hash
 * of the truncated key. It then picks a number and inserts it in the same serializable
 * transaction. The writing methods first call EnsureReady, which runs the create-if-missing DDL
 * once per connection string and schema in the process. The read methods only check that the table
 * exists and return defaults when it does not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// Atomik sayaç deposu — asıl değer SQL Server üzerindedir; her atama
    /// kendi transaction'ında COMMIT edilir.
    ///
    /// Atomiklik: sp_getapplock (Transaction scope) + SERIALIZABLE transaction.
    /// Aynı anda gelen iki atama aynı numarayı görürse ikincisi engeli bekler,
    /// kilit serbest kalınca güncel durumu okur.
    ///
    /// Tüm komutlar WITH (NOLOCK) değil — okumalar COMMIT EDİLMİŞ veri görür;
    /// bu bir sayaç, "show whatever is uncommitted" hiçbir zaman istenmez.
    /// </summary>
    sealed class SfSqlCounterStore : ISfCounterStore
    {
        readonly string _cs;
        readonly string _schema;
        // bağlantı + schema başına bir kez DDL kontrolü
        static readonly HashSet<string> Prepared =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public SfSqlCounterStore(string connectionString, string schema)
        {
            _cs = connectionString;
            // The schema is checked here because Table and Ddl paste it straight into SQL text.
            _schema = ValidSchema(schema);
        }

        string Table { get { return "[" + _schema + "].[SfNumbers]"; } }

        /// <summary>Schema, T-SQL komutlarına doğrudan gömüleceği için
        /// çalışma başında tek seferlik doğrulanır (deterministic gate).</summary>
        public static string ValidSchema(string schema)
        {
            // Blank input falls back to a default name. The pattern allows a letter or underscore
            // followed by at most 63 letters, digits or underscores, so brackets, quotes and
            // spaces raise ArgumentException.
            string s = string.IsNullOrWhiteSpace(schema) ? "sofa" : schema.Trim();
            if (!Regex.IsMatch(s, @"^[A-Za-z_][A-Za-z0-9_]{0,63}$"))
                throw new ArgumentException("Invalid SQL schema name: " + s);
            return s;
        }

        /// <summary>Ayarlardan SQL Server bağlantı metnini derler.
        /// `plainPassword` çözülmüş düz metin şifredir.</summary>
        public static string BuildConnectionString(SfSqlSettings s, string plainPassword)
        {
            // A timeout of zero or less becomes 15 seconds. Pooling is on, so the many short Open
            // calls in this class reuse pooled connections.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = (s.Server ?? "").Trim(),
                InitialCatalog = (s.Database ?? "").Trim(),
                IntegratedSecurity = s.WindowsAuth,
                ConnectTimeout = s.TimeoutSec <= 0 ? 15 : s.TimeoutSec,
                Encrypt = s.Encrypt,
                TrustServerCertificate = s.TrustServerCertificate,
                ApplicationName = "PDM+ SerialForge",
                Pooling = true
            };
            // User and password are set only for SQL authentication; with Windows authentication
            // they stay out of the string.
            if (!s.WindowsAuth) { b.UserID = s.User ?? ""; b.Password = plainPassword ?? ""; }
            return b.ConnectionString;
        }

        /// <summary>Ayarların şifresiz, okunur özeti — tanı için.</summary>
        public static string DescribeSettings(SfSqlSettings s)
        {
            // The password is left out, so this text can be shown or logged for diagnosis.
            return "Server=" + s.Server + "; Database=" + s.Database + "; Schema=" + s.Schema +
                   "; Auth=" + (s.WindowsAuth ? "Windows" : "SQL/" + s.User);
        }

        public string Describe()
        {
            try
            {
                // A connection string the builder cannot parse yields just "sql" instead of an
                // exception.
                var b = new SqlConnectionStringBuilder(_cs);
                return "sql:" + b.DataSource + "/" + b.InitialCatalog + "/" + _schema;
            }
            catch { return "sql"; }
        }

        public bool CanRelease { get { return true; } }
        public bool CanRegister { get { return true; } }

        public static string Ddl(string schema)
        {
            string sc = ValidSchema(schema);
            // Each step checks for its object first, so running this on an existing schema creates
            // nothing and keeps all rows. The primary key over counter, scope and number is what
            // makes a duplicate insert fail with a key violation.
            return
"IF SCHEMA_ID(N'" + sc + "') IS NULL EXEC(N'CREATE SCHEMA [" + sc + "]');\r\n" +
"IF OBJECT_ID(N'[" + sc + "].[SfNumbers]', N'U') IS NULL\r\n" +
"BEGIN\r\n" +
"    CREATE TABLE [" + sc + "].[SfNumbers] (\r\n" +
"        CounterName NVARCHAR(100) NOT NULL,\r\n" +
"        ScopeKey    NVARCHAR(300) NOT NULL,\r\n" +
"        Number      BIGINT        NOT NULL,\r\n" +
"        Label       NVARCHAR(400) NULL,\r\n" +
"        Source      TINYINT       NOT NULL CONSTRAINT DF_SfNumbers_Source DEFAULT (0), -- 0 ayrıldı, 1 tohumlandı/çakışma\r\n" +
"        CreatedBy   NVARCHAR(128) NULL,\r\n" +
"        CreatedAt   DATETIME2(0)  NOT NULL CONSTRAINT DF_SfNumbers_CreatedAt DEFAULT (SYSUTCDATETIME()),\r\n" +
"        CONSTRAINT PK_SfNumbers PRIMARY KEY CLUSTERED (CounterName, ScopeKey, Number)\r\n" +
"    );\r\n" +
"END\r\n" +
"IF OBJECT_ID(N'[" + sc + "].[SfMeta]', N'U') IS NULL\r\n" +
"BEGIN\r\n" +
"    CREATE TABLE [" + sc + "].[SfMeta] ([Key] NVARCHAR(50) NOT NULL PRIMARY KEY, [Value] NVARCHAR(400) NULL);\r\n" +
"    INSERT INTO [" + sc + "].[SfMeta] ([Key], [Value]) VALUES (N'SchemaVersion', N'1');\r\n" +
"END";
        }

        /// <summary>Hedef nesneleri eksikse oluşturur (create-if-missing;
        /// mevcut veri DOKUNULMAZ). Bağlantı + schema başına yalnız ilk
        /// başarılı çağrıda çalışır (işlem önbelleği).</summary>
        public void EnsureReady()
        {
            // Prepared is static, so the one-time check is shared by every instance in the
            // process. The lock is held while the DDL runs, so parallel first calls run it only
            // once.
            lock (Prepared)
            {
                if (Prepared.Contains(_cs + "|" + _schema)) return;
                using (var cn = Open())
                using (var cmd = new SqlCommand(Ddl(_schema), cn) { CommandTimeout = 60 })
                    cmd.ExecuteNonQuery();
                // The key is added only after the DDL succeeds, so a failed attempt is tried again
                // on the next call.
                Prepared.Add(_cs + "|" + _schema);
            }
        }

        /// <summary>Sunucuya bağlanır, istenirse şemayı oluşturur, tablonun
        /// var olup olmadığını denetler ve "SQL Server X — DB" metnini döner.</summary>
        public string Test(bool createSchema)
        {
            using (var cn = Open())
            {
                // Test runs the DDL itself when asked and does not mark the key in Prepared, so a
                // later EnsureReady still runs its own check.
                string ver = cn.ServerVersion;
                if (createSchema)
                    using (var cmd = new SqlCommand(Ddl(_schema), cn) { CommandTimeout = 60 })
                        cmd.ExecuteNonQuery();
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    cmd.Parameters.AddWithValue("@t", "[" + _schema + "].[SfNumbers]");
                    bool exists = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                    return "SQL Server " + ver + " — " + cn.Database +
                           (exists ? " — [" + _schema + "].[SfNumbers] OK" : " — schema not created yet");
                }
            }
        }

        bool TableExists()
        {
            // A cache hit means EnsureReady has already succeeded in this process and saves a
            // round trip; otherwise the catalog is queried and nothing is created.
            lock (Prepared) { if (Prepared.Contains(_cs + "|" + _schema)) return true; }
            using (var cn = Open())
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cn))
            {
                cmd.Parameters.AddWithValue("@t", "[" + _schema + "].[SfNumbers]");
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        SqlConnection Open()
        {
            var cn = new SqlConnection(_cs);
            cn.Open();
            return cn;
        }

        static string LockName(string counter, string scope)
        {
            using (var sha = SHA1.Create())
            {
                // Cut to the column sizes as AddKey cuts @c and @s, so one stored counter has one lock.
                var bytes = Encoding.UTF8.GetBytes(Trunc(counter, 100) + "\x1" + Trunc(scope, 300));
                // Hashing gives a 43-character resource name whatever the counter and scope hold,
                // well within what sp_getapplock accepts. The separator char keeps "ab"+"c" apart
                // from "a"+"bc".
                return "SF|" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            }
        }

        public SfAllocated Allocate(SfAllocRequest r)
        {
            // The table is ensured first so the insert has somewhere to go, unlike the read
            // methods, which never create it.
            EnsureReady();
            // Gap: kullanılmamış en küçük, start'a hizalanmış ve step'in
            // katı olan değer; Max: en büyük + step (hiç yoksa start).
            string sql = @"
DECLARE @lr INT;
EXEC @lr = sp_getapplock @Resource = @lock, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 20000;
IF @lr < 0 THROW 50001, N'SerialForge: counter lock timeout', 1;
DECLARE @n BIGINT;
IF @mode = 0
    SELECT @n = MIN(c.N) FROM (
        SELECT @start AS N
        UNION ALL
        SELECT Number + @step FROM " + Table + @" WITH (HOLDLOCK)
        WHERE CounterName = @c AND ScopeKey = @s AND Number >= @start AND (Number - @start) % @step = 0
    ) c
    WHERE NOT EXISTS (SELECT 1 FROM " + Table + @" x WHERE x.CounterName = @c AND x.ScopeKey = @s AND x.Number = c.N);
ELSE
    SELECT @n = CASE WHEN MAX(Number) >= @start THEN MAX(Number) + @step ELSE @start END
    FROM " + Table + @" WITH (HOLDLOCK) WHERE CounterName = @c AND ScopeKey = @s;
INSERT INTO " + Table + @" (CounterName, ScopeKey, Number, Label, Source, CreatedBy) VALUES (@c, @s, @n, @label, 0, @user);
SELECT @n;";
            // A run makes up to five attempts. A deadlock victim (1205) or a duplicate key (2627,
            // 2601) is retried after 100, 200, 300, then 400 ms. The fifth failure, or any other
            // error such as the lock timeout thrown as 50001, propagates.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // The application lock is owned by this serializable transaction and is held
                    // until Commit, or until disposal rolls the transaction back. A second caller
                    // on the same key waits up to 20 seconds before its batch throws.
                    using (var cn = Open())
                    using (var tx = cn.BeginTransaction(IsolationLevel.Serializable))
                    using (var cmd = new SqlCommand(sql, cn, tx) { CommandTimeout = 30 })
                    {
                        cmd.Parameters.AddWithValue("@lock", LockName(r.Counter, r.Scope));
                        // FirstFree takes the smallest free value among start and each aligned
                        // existing number plus step. With start 1, step 1 and rows 1, 2, 4, the
                        // candidates are 1, 2, 3 and 5, and 3 is taken. The other mode takes the
                        // maximum plus step, 5 here, or start when no row reaches start.
                        cmd.Parameters.AddWithValue("@mode", r.Mode == SfAllocMode.FirstFree ? 0 : 1);
                        cmd.Parameters.AddWithValue("@start", r.Start);
                        // A step of zero or less is treated as 1, which also keeps the modulo in
                        // the gap query from dividing by zero.
                        cmd.Parameters.AddWithValue("@step", r.Step <= 0 ? 1 : r.Step);
                        AddKey(cmd, r.Counter, r.Scope);
                        // Label and user are cut to their column widths and null is sent as
                        // DBNull, so long text cannot overflow the columns.
                        cmd.Parameters.AddWithValue("@label", Trunc(r.Label, 400));
                        cmd.Parameters.AddWithValue("@user", Trunc(r.User, 128));
                        long n = Convert.ToInt64(cmd.ExecuteScalar());
                        tx.Commit();
                        // The number is already committed here and stays stored until Release
                        // deletes it.
                        return new SfAllocated { Counter = r.Counter, Scope = r.Scope, Number = n, Releasable = true };
                    }
                }
                catch (SqlException ex) when ((ex.Number == 1205 || ex.Number == 2627 || ex.Number == 2601) && attempt < 5)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }

        static void AddKey(SqlCommand cmd, string counter, string scope)
        {
            // Both parameters are typed with the column lengths and cut the same way LockName cuts
            // its input, so the row key and the lock name come from the same text.
            cmd.Parameters.Add("@c", SqlDbType.NVarChar, 100).Value = Trunc(counter, 100);
            cmd.Parameters.Add("@s", SqlDbType.NVarChar, 300).Value = Trunc(scope, 300);
        }

        static object Trunc(string s, int max)
        {
            // Null maps to DBNull so the parameter goes out as SQL NULL; longer text keeps its
            // first max characters.
            if (s == null) return DBNull.Value;
            return s.Length <= max ? s : s.Substring(0, max);
        }

        public long? Peek(SfAllocRequest r)
        {
            // The selection rules are the same as in Allocate but without the application lock or
            // HOLDLOCK, so the value is only a preview and a concurrent Allocate can take it
            // first.
            string sql = r.Mode == SfAllocMode.FirstFree
                ? @"SELECT MIN(c.N) FROM (SELECT @start AS N UNION ALL SELECT Number + @step FROM " + Table + @"
                     WHERE CounterName = @c AND ScopeKey = @s AND Number >= @start AND (Number - @start) % @step = 0) c
                     WHERE NOT EXISTS (SELECT 1 FROM " + Table + @" x WHERE x.CounterName = @c AND x.ScopeKey = @s AND x.Number = c.N)"
                : @"SELECT CASE WHEN MAX(Number) >= @start THEN MAX(Number) + @step ELSE @start END FROM " + Table + @" WHERE CounterName = @c AND ScopeKey = @s";
            // With no table yet, every number is free, so the start value is the answer.
            if (!TableExists()) return r.Start;
            using (var cn = Open())
            using (var cmd = new SqlCommand(sql, cn))
            {
                cmd.Parameters.AddWithValue("@start", r.Start);
                cmd.Parameters.AddWithValue("@step", r.Step <= 0 ? 1 : r.Step);
                AddKey(cmd, r.Counter, r.Scope);
                object o = cmd.ExecuteScalar();
                return o == null || o == DBNull.Value ? (long?)null : Convert.ToInt64(o);
            }
        }

        public bool IsUsed(string counter, string scope, long n)
        {
            // A missing table means no number can be in use yet.
            if (!TableExists()) return false;
            using (var cn = Open())
            using (var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM " + Table + " WHERE CounterName = @c AND ScopeKey = @s AND Number = @n", cn))
            {
                AddKey(cmd, counter, scope);
                cmd.Parameters.AddWithValue("@n", n);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public void Release(string counter, string scope, long n)
        {
            // Deleting a number that is not stored affects no rows and raises no error; in
            // FirstFree mode a freed value becomes a candidate again.
            EnsureReady();
            using (var cn = Open())
            using (var cmd = new SqlCommand(
                "DELETE FROM " + Table + " WHERE CounterName = @c AND ScopeKey = @s AND Number = @n", cn))
            {
                AddKey(cmd, counter, scope);
                cmd.Parameters.AddWithValue("@n", n);
                cmd.ExecuteNonQuery();
            }
        }

        public bool Register(string counter, string scope, long n, string label, string user)
        {
            EnsureReady();
            // UPDLOCK with HOLDLOCK holds the key from the existence check through the insert, so
            // concurrent registrations of one number insert it only once. Source 1 marks rows
            // added this way, while Allocate writes 0.
            using (var cn = Open())
            using (var cmd = new SqlCommand(
                @"IF NOT EXISTS (SELECT 1 FROM " + Table + @" WITH (UPDLOCK, HOLDLOCK) WHERE CounterName = @c AND ScopeKey = @s AND Number = @n)
BEGIN INSERT INTO " + Table + @" (CounterName, ScopeKey, Number, Label, Source, CreatedBy) VALUES (@c, @s, @n, @label, 1, @user); SELECT 1; END
ELSE SELECT 0;", cn))
            {
                AddKey(cmd, counter, scope);
                cmd.Parameters.AddWithValue("@n", n);
                cmd.Parameters.AddWithValue("@label", Trunc(label, 400));
                cmd.Parameters.AddWithValue("@user", Trunc(user, 128));
                // True when the row was inserted, false when the number was already stored.
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        public long? Max(string counter, string scope)
        {
            // Null covers both a missing table and a counter and scope with no rows.
            if (!TableExists()) return null;
            using (var cn = Open())
            using (var cmd = new SqlCommand(
                "SELECT MAX(Number) FROM " + Table + " WHERE CounterName = @c AND ScopeKey = @s", cn))
            {
                AddKey(cmd, counter, scope);
                object o = cmd.ExecuteScalar();
                return o == null || o == DBNull.Value ? (long?)null : Convert.ToInt64(o);
            }
        }

        public List<SfCounterInfo> List()
        {
            var res = new List<SfCounterInfo>();
            // COUNT(*) comes back as int and MAX(Number) as bigint, which matches the GetInt32 and
            // GetInt64 reads below.
            if (!TableExists()) return res;
            using (var cn = Open())
            using (var cmd = new SqlCommand(
                "SELECT CounterName, ScopeKey, MAX(Number), COUNT(*) FROM " + Table + " GROUP BY CounterName, ScopeKey ORDER BY CounterName, ScopeKey", cn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    res.Add(new SfCounterInfo { Counter = rd.GetString(0), Scope = rd.GetString(1), Max = rd.GetInt64(2), Count = rd.GetInt32(3) });
            return res;
        }
    }
}
