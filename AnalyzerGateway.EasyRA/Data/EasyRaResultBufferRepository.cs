/*
 * Stores EasyRA result fragments in SQLite, one row per specimen and test code, and records which
 * specimens have already been posted. The constructor creates the buffer tables first, so every
 * later call can assume they exist. Each method opens its own connection from the shared database
 * manager and runs the blocking command on the thread pool through Task.Run. Rows move between the
 * tables and EasyRaResultBufferRow through BindRow on the way in and ReadRow on the way out.
 * Unparseable stored times come back as the current time.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace AnalyzerGateway.EasyRA.Data
{
    /// <summary>
    /// One easyra_result_buffer row as held in memory; (SpecimenId, TestCode) is the table's
    /// primary key, so at most one row exists per pair.
    /// </summary>
    public class EasyRaResultBufferRow
    {
        public string SpecimenId { get; set; }
        public string TestCode { get; set; }
        public string AdapterKey { get; set; }
        /// <summary>
        /// BindRow stores an empty string as NULL, so a Value of "" reads back as null.
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Kept as integer 0 or 1 in is_unreportable; UpsertFragmentAsync uses it to decide whether
        /// a new fragment may replace a stored one.
        /// </summary>
        public bool IsUnreportable { get; set; }
        public string RawFragment { get; set; }
        /// <summary>
        /// Orders the rows returned by GetFragmentsAsync and feeds the per-specimen maximum in
        /// GetSpecimenLastReceivedAsync.
        /// </summary>
        public DateTime ReceivedAt { get; set; }
    }

    /// <summary>
    /// Repository for EasyRA result-buffer tables.
    /// Specimen-centric buffering: fragments accumulate per (specimenId, testCode).
    /// </summary>
    public class EasyRaResultBufferRepository
    {
        private readonly EasyRaDatabaseManager _databaseManager;

        public EasyRaResultBufferRepository(EasyRaDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            // CREATE TABLE IF NOT EXISTS makes this repeatable, so building several repositories
            // on one database does no harm.
            _databaseManager.EnsureResultBufferTables();
        }

        /// <summary>
        /// Insert or replace a fragment; an existing valid fragment is not overwritten by an unreportable one.
        /// </summary>
        public async Task UpsertFragmentAsync(EasyRaResultBufferRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));

            using (var connection = _databaseManager.GetConnection())
            {
                // Get existing fragment to determine merge strategy
                EasyRaResultBufferRow existing = null;
                // The key lookup returns at most one row, so reading a single row is enough to
                // know whether the pair is new.
                using (var select = new SQLiteCommand(
                    @"
                    SELECT specimen_id, test_code, adapter_key, value, is_unreportable, raw_fragment, received_at
                    FROM easyra_result_buffer
                    WHERE specimen_id = @specimen_id AND test_code = @test_code;", connection))
                {
                    select.Parameters.AddWithValue("@specimen_id", row.SpecimenId);
                    select.Parameters.AddWithValue("@test_code", row.TestCode);
                    // ExecuteReader blocks, so it runs on the thread pool while the reader itself
                    // stays on this connection.
                    using (var reader = await System.Threading.Tasks.Task.Run(() => select.ExecuteReader()))
                    {
                        if (await reader.ReadAsync())
                            existing = ReadRow(reader);
                    }
                }

                // If no existing fragment, insert
                // If existing exists: keep valid value if new is unreportable
                if (existing != null && !existing.IsUnreportable && row.IsUnreportable)
                {
                    // Keep existing valid fragment, don't update
                    return;
                }

                // The merge has four outcomes: nothing stored inserts; stored valid plus new
                // unreportable returns early with no write; stored unreportable plus new valid
                // updates; two valid or two unreportable fragments update, so the newest fragment
                // wins.
                if (existing == null)
                {
                    // Insert new fragment
                    using (var insert = new SQLiteCommand(
                        @"
                        INSERT INTO easyra_result_buffer
                            (specimen_id, test_code, adapter_key, value, is_unreportable, raw_fragment, received_at)
                        VALUES
                            (@specimen_id, @test_code, @adapter_key, @value, @is_unreportable, @raw_fragment, @received_at);", connection))
                    {
                        // BindRow adds all seven parameters, which matches the seven placeholders
                        // in the INSERT.
                        BindRow(insert, row);
                        await System.Threading.Tasks.Task.Run(() => insert.ExecuteNonQuery());
                    }
                }
                else
                {
                    // Update: replace the existing fragment
                    using (var update = new SQLiteCommand(
                        @"
                    UPDATE easyra_result_buffer
                    SET adapter_key = @adapter_key,
                        value = @value,
                        is_unreportable = @is_unreportable,
                        raw_fragment = @raw_fragment,
                        received_at = @received_at
                    WHERE specimen_id = @specimen_id AND test_code = @test_code;", connection))
                    {
                        // The key parameters bound here are used only by the WHERE clause, so the
                        // UPDATE never changes specimen_id or test_code.
                        BindRow(update, row);
                        await System.Threading.Tasks.Task.Run(() => update.ExecuteNonQuery());
                    }
                }
            }
        }

        /// <summary>
        /// Get all fragments for a specimen, ordered by received time ascending.
        /// </summary>
        public async Task<List<EasyRaResultBufferRow>> GetFragmentsAsync(string specimenId)
        {
            // A specimen with no buffered fragments yields an empty list, not null.
            var rows = new List<EasyRaResultBufferRow>();

            using (var connection = _databaseManager.GetConnection())
            {
                using (var command = new SQLiteCommand(
                    @"SELECT specimen_id, test_code, adapter_key, value, is_unreportable, raw_fragment, received_at
                  FROM easyra_result_buffer WHERE specimen_id = @specimen_id ORDER BY received_at ASC;", connection))
                {
                    command.Parameters.AddWithValue("@specimen_id", specimenId);
                    // Rows come back in received_at order, oldest first; rows with an equal
                    // received_at have no guaranteed order.
                    using (var reader = await System.Threading.Tasks.Task.Run(() => command.ExecuteReader()))
                    {
                        while (await reader.ReadAsync())
                            rows.Add(ReadRow(reader));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Get distinct specimen IDs with max received time, for cleanup of stale specimens.
        /// </summary>
        public async Task<List<Tuple<string, DateTime>>> GetSpecimenLastReceivedAsync()
        {
            // Each entry pairs a specimen ID with the latest received_at among its fragments, one
            // entry per specimen.
            var list = new List<Tuple<string, DateTime>>();

            using (var connection = _databaseManager.GetConnection())
            {
                using (var command = new SQLiteCommand(
                    @"SELECT specimen_id, MAX(received_at) FROM easyra_result_buffer GROUP BY specimen_id;", connection))
                {
                    using (var reader = await System.Threading.Tasks.Task.Run(() => command.ExecuteReader()))
                    {
                        while (await reader.ReadAsync())
                        {
                            // Rows with a NULL ID or NULL maximum are skipped instead of being
                            // passed to GetString or ParseDateTime.
                            if (reader.IsDBNull(0) || reader.IsDBNull(1))
                                continue;
                            // The aggregate may come back as text, not DateTime, so ParseDateTime
                            // converts it.
                            list.Add(Tuple.Create(
                                reader.GetString(0),
                                ParseDateTime(reader.GetValue(1))));
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Delete all fragments for a specimen.
        /// </summary>
        public async Task DeleteFragmentsAsync(string specimenId)
        {
            // Removes buffered fragments only; the easyra_result_sent marker for the specimen
            // stays until CleanupOldSentAsync removes it.
            using (var connection = _databaseManager.GetConnection())
            {
                using (var command = new SQLiteCommand(
                    @"DELETE FROM easyra_result_buffer WHERE specimen_id = @specimen_id;", connection))
                {
                    command.Parameters.AddWithValue("@specimen_id", specimenId);
                    await System.Threading.Tasks.Task.Run(() => command.ExecuteNonQuery());
                }
            }
        }

        /// <summary>
        /// Returns true if this specimen was already POSTed to the server.
        /// </summary>
        public async Task<bool> WasSentAsync(string specimenId)
        {
            using (var connection = _databaseManager.GetConnection())
            {
                using (var command = new SQLiteCommand(
                    @"SELECT 1 FROM easyra_result_sent WHERE specimen_id = @specimen_id LIMIT 1;", connection))
                {
                    command.Parameters.AddWithValue("@specimen_id", specimenId);
                    var value = await System.Threading.Tasks.Task.Run(() => command.ExecuteScalar());
                    // ExecuteScalar returns null when no row matches, so an unknown specimen gives
                    // false.
                    return value != null && value != DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Record that a specimen has been POSTed (idempotent — replaces any prior row).
        /// </summary>
        public async Task MarkSentAsync(string specimenId)
        {
            using (var connection = _databaseManager.GetConnection())
            {
                // specimen_id is the primary key, so a repeated call replaces the row and renews
                // sent_at, which restarts its seven-day retention.
                using (var command = new SQLiteCommand(
                    @"INSERT OR REPLACE INTO easyra_result_sent (specimen_id, sent_at) VALUES (@specimen_id, @sent_at);", connection))
                {
                    command.Parameters.AddWithValue("@specimen_id", specimenId);
                    // sent_at uses local time, the same clock as the cutoff in
                    // CleanupOldSentAsync, so the two values can be compared.
                    command.Parameters.AddWithValue("@sent_at", DateTime.Now);
                    await System.Threading.Tasks.Task.Run(() => command.ExecuteNonQuery());
                }
            }
        }

        /// <summary>
        /// Remove sent-markers older than 7 days.
        /// </summary>
        public async Task CleanupOldSentAsync()
        {
            using (var connection = _databaseManager.GetConnection())
            {
                using (var command = new SQLiteCommand(
                    @"DELETE FROM easyra_result_sent WHERE sent_at < @cutoff;", connection))
                {
                    // Example: at 10:00 today, markers whose sent_at is earlier than 10:00 seven
                    // days ago are deleted, and those sent later are kept.
                    command.Parameters.AddWithValue("@cutoff", DateTime.Now.AddDays(-7));
                    await System.Threading.Tasks.Task.Run(() => command.ExecuteNonQuery());
                }
            }
        }

        /// <summary>
        /// Shared by the INSERT and UPDATE in UpsertFragmentAsync; null optional fields become
        /// DBNull, because AddWithValue cannot bind a plain null as SQL NULL.
        /// </summary>
        private static void BindRow(SQLiteCommand command, EasyRaResultBufferRow row)
        {
            command.Parameters.AddWithValue("@specimen_id", row.SpecimenId);
            command.Parameters.AddWithValue("@test_code", row.TestCode);
            command.Parameters.AddWithValue("@adapter_key", (object)row.AdapterKey ?? DBNull.Value);
            // Unlike AdapterKey and RawFragment, an empty Value is also written as NULL.
            command.Parameters.AddWithValue("@value", string.IsNullOrEmpty(row.Value) ? (object)DBNull.Value : row.Value);
            command.Parameters.AddWithValue("@is_unreportable", row.IsUnreportable ? 1 : 0);
            command.Parameters.AddWithValue("@raw_fragment", (object)row.RawFragment ?? DBNull.Value);
            command.Parameters.AddWithValue("@received_at", row.ReceivedAt);
        }

        /// <summary>
        /// Column positions 0 to 6 must match the SELECT lists in UpsertFragmentAsync and
        /// GetFragmentsAsync; reordering either select would mismatch the fields.
        /// </summary>
        private static EasyRaResultBufferRow ReadRow(SQLiteDataReader reader)
        {
            return new EasyRaResultBufferRow
            {
                SpecimenId = reader.GetString(0),
                TestCode = reader.GetString(1),
                AdapterKey = reader.IsDBNull(2) ? null : reader.GetString(2),
                Value = reader.IsDBNull(3) ? null : reader.GetString(3),
                IsUnreportable = !reader.IsDBNull(4) && Convert.ToInt32(reader.GetValue(4)) != 0,
                RawFragment = reader.IsDBNull(5) ? null : reader.GetString(5),
                ReceivedAt = ParseDateTime(reader.GetValue(6))
            };
        }

        /// <summary>
        /// Tries in this order: a value already typed as DateTime; NULL, which becomes the current
        /// time; text parsed with the invariant culture as local time; text parsed with the current
        /// culture.
        /// </summary>
        private static DateTime ParseDateTime(object value)
        {
            if (value is DateTime dt)
                return dt;
            // A missing time makes the row look just received, so a stale-specimen check that uses
            // it treats the specimen as fresh.
            if (value == null || value == DBNull.Value)
                return DateTime.Now;
            // Invariant culture first, then current culture
            if (DateTime.TryParse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
                return parsed;
            // If both parses fail, the current time is returned, so a bad stored value never
            // throws here.
            return DateTime.TryParse(value.ToString(), out parsed) ? parsed : DateTime.Now;
        }
    }
}
