/*
 * Builds T-SQL literal text from strings, dates, nullable ints and decimals, wraps a string as an
 * NVarChar parameter, and runs queries on a connection the caller has already opened. ExecScalar
 * reads the first column of the first row. The ExecTuple overloads read the first row through
 * execRow, which maps columns by position into a tuple or gives null when there is no row. Every
 * value read passes through convert, so DBNull becomes the target type's default and any other
 * value is changed to the requested type using the invariant culture.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Vallarex.Arca.BLS.Shared.Extensions {
    /// <summary>
    /// T-SQL literals and parameters, and queries run on an open connection.
    /// </summary>
    public static class SqlExtensions {

        public static string ToSqlLiteral(this string value) {
            // Doubling each quote keeps the value a single literal: O'Neil becomes 'O''Neil'. A
            // null gives the bare keyword Null, not quoted text.
            return value == null ? "Null" : "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// ISO 8601, which SQL Server reads the same under any language setting.
        /// </summary>
        public static string ToSqlLiteral(this DateTime value) {
            return "'" + value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
        }

        public static string ToSqlLiteral(this int? value) {
            // The invariant culture writes no group separators and always uses '.' as the decimal
            // point, so 12.5 stays 12.5 whatever the thread culture is.
            return value == null ? "Null" : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToSqlLiteral(this decimal? value) {
            return value == null ? "Null" : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        public static SqlParameter ToSqlParameter(this string value, string name) {
            // The '@' prefix is added here, so callers pass the bare name. A null value is sent as
            // DBNull, so the parameter is still supplied to the query.
            return new SqlParameter("@" + name, SqlDbType.NVarChar) { Value = (object)value ?? DBNull.Value };
        }

        public static T ExecScalar<T>(this SqlConnection conn, string sql, params SqlParameter[] parameters) {
            using (var cmd = createCommand(conn, sql, parameters)) {
                // ExecuteScalar gives null when the query returns no row, and convert turns that
                // into default(T).
                return convert<T>(cmd.ExecuteScalar());
            }
        }

        public static Tuple<T1, T2> ExecTuple<T1, T2>(this SqlConnection conn, string sql, params SqlParameter[] parameters) {
            // Columns are taken by position, so the query's select list must be in tuple order. A
            // row with fewer columns fails at the reader's indexer.
            return execRow(conn, sql, parameters, r => Tuple.Create(convert<T1>(r[0]), convert<T2>(r[1])));
        }

        public static Tuple<T1, T2, T3, T4> ExecTuple<T1, T2, T3, T4>(this SqlConnection conn, string sql, params SqlParameter[] parameters) {
            return execRow(conn, sql, parameters, r => Tuple.Create(convert<T1>(r[0]), convert<T2>(r[1]), convert<T3>(r[2]), convert<T4>(r[3])));
        }

        public static Tuple<T1, T2, T3, T4, T5, T6, T7> ExecTuple<T1, T2, T3, T4, T5, T6, T7>(this SqlConnection conn, string sql, params SqlParameter[] parameters) {
            return execRow(conn, sql, parameters, r => Tuple.Create(convert<T1>(r[0]), convert<T2>(r[1]), convert<T3>(r[2]), convert<T4>(r[3]), convert<T5>(r[4]), convert<T6>(r[5]), convert<T7>(r[6])));
        }

        /// <summary>
        /// The first row made into a tuple, or null when there is no row.
        /// </summary>
        static TResult execRow<TResult>(SqlConnection conn, string sql, SqlParameter[] parameters, Func<IDataRecord, TResult> toTuple) where TResult : class {
            using (var cmd = createCommand(conn, sql, parameters))
            using (var reader = cmd.ExecuteReader()) {
                // Only the first row is read and any further rows are ignored.
                return reader.Read() ? toTuple(reader) : null;
            }
        }

        static SqlCommand createCommand(SqlConnection conn, string sql, SqlParameter[] parameters) {
            var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(parameters);
            return cmd;
        }

        /// <summary>
        /// DBNull gives null or the type's default; other values are converted to the asked type.
        /// </summary>
        static T convert<T>(object value) {
            if (value == null || value is DBNull)
                return default(T);
            // ChangeType cannot target a Nullable type, so int? converts to int instead: a long 5
            // read for int? becomes the int 5.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
