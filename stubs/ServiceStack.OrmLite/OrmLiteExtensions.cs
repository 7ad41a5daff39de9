// Stand-in for ServiceStack.OrmLite: the read and write extension methods the callers use.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ServiceStack.DataAnnotations;

namespace ServiceStack.OrmLite
{
    /// <summary>
    /// The table is named after the class and has a column for each public read/write property of
    /// a mapped type; "Id" is the primary key. Values always go into SQL as parameters.
    /// </summary>
    public static class OrmLiteExtensions
    {
        /// <summary>
        /// Only properties of these six exact types become columns in this stub: a property of any
        /// other type, such as a nullable, an enum, a decimal or a Guid, is left out of the table
        /// and never written or read back. OrmLite maps those types as well.
        /// </summary>
        private static readonly Dictionary<Type, string> ColumnTypes = new Dictionary<Type, string>
        {
            { typeof(string), "TEXT" },
            { typeof(bool), "INTEGER" },
            { typeof(int), "INTEGER" },
            { typeof(long), "INTEGER" },
            { typeof(DateTime), "TEXT" },
            { typeof(double), "REAL" }
        };

        /// <summary>
        /// Returns nothing in this stub, while OrmLite's CreateTableIfNotExists returns a bool
        /// telling whether the table was created.
        /// </summary>
        public static void CreateTableIfNotExists<T>(this IDbConnection db)
        {
            var columns = Columns(typeof(T)).Select(p => Quote(p.Name) + " " + ColumnTypes[p.PropertyType]
                + (p.Name != "Id" ? "" : IsAutoIncrement(p) ? " PRIMARY KEY AUTOINCREMENT" : " PRIMARY KEY"));
            Execute(db, $"CREATE TABLE IF NOT EXISTS {Quote(typeof(T).Name)} ({string.Join(", ", columns)})",
                new object[0]);
        }

        /// <summary>
        /// Inserts the row when its [AutoIncrement] Id is 0 and writes the new Id back into obj;
        /// otherwise updates the row with that Id, or inserts it if there is none. True when a row
        /// was inserted.
        /// </summary>
        public static bool Save<T>(this IDbConnection db, T obj)
        {
            var id = typeof(T).GetProperty("Id");
            var others = Columns(typeof(T)).Where(p => p.Name != "Id").ToList();
            if (IsAutoIncrement(id) && Convert.ToInt64(id.GetValue(obj)) == 0)
            {
                using (var command = Insert(db, obj, others, "; SELECT last_insert_rowid()"))
                {
                    id.SetValue(obj, Convert.ChangeType(command.ExecuteScalar(), id.PropertyType));
                }
                return true;
            }

            var values = others.Select(p => p.GetValue(obj)).ToList();
            values.Add(id.GetValue(obj));
            var sets = others.Select((p, i) => Quote(p.Name) + " = @p" + i);
            var updated = Execute(db, $"UPDATE {Quote(typeof(T).Name)} SET {string.Join(", ", sets)}"
                + $" WHERE {Quote("Id")} = @p{others.Count}", values);
            if (updated > 0)
            {
                return false;
            }
            using (var command = Insert(db, obj, Columns(typeof(T)).ToList(), ""))
            {
                command.ExecuteNonQuery();
            }
            return true;
        }

        public static T LoadSingleById<T>(this IDbConnection db, object id)
        {
            return Query<T>(db, $"SELECT * FROM {Quote(typeof(T).Name)} WHERE {Quote("Id")} = @p0",
                new[] { id }).FirstOrDefault();
        }

        public static List<T> Select<T>(this IDbConnection db)
        {
            return Query<T>(db, $"SELECT * FROM {Quote(typeof(T).Name)}", new object[0]);
        }

        /// <summary>
        /// Sets only the members assigned in updateFields (() => new T { A = a, B = b }) on the rows
        /// matching where (x => x.Member == value). Returns the number of rows updated.
        /// </summary>
        public static int UpdateOnly<T>(this IDbConnection db, Expression<Func<T>> updateFields,
            Expression<Func<T, bool>> where)
        {
            var values = new List<object>();
            var sets = new List<string>();
            foreach (MemberAssignment assignment in ((MemberInitExpression)updateFields.Body).Bindings)
            {
                sets.Add(Quote(assignment.Member.Name) + " = @p" + values.Count);
                values.Add(Evaluate(assignment.Expression));
            }

            var condition = (BinaryExpression)where.Body;
            // This stub accepts only a where body of the form x.Member == value and throws
            // NotSupportedException for any other comparison; a body that is not a binary
            // expression fails on the cast above. OrmLite translates general where expressions
            // into SQL.
            if (condition.NodeType != ExpressionType.Equal)
            {
                throw new NotSupportedException("UpdateOnly supports only where: x => x.Member == value");
            }
            var member = ((MemberExpression)condition.Left).Member.Name;
            var whereSql = Quote(member) + " = @p" + values.Count;
            values.Add(Evaluate(condition.Right));

            return Execute(db, $"UPDATE {Quote(typeof(T).Name)} SET {string.Join(", ", sets)} WHERE {whereSql}",
                values);
        }

        private static IEnumerable<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetGetMethod() != null && p.GetSetMethod() != null
                    && ColumnTypes.ContainsKey(p.PropertyType));
        }

        private static bool IsAutoIncrement(PropertyInfo property)
        {
            return property.GetCustomAttribute<AutoIncrementAttribute>() != null;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static object Evaluate(Expression expression)
        {
            return Expression.Lambda<Func<object>>(Expression.Convert(expression, typeof(object))).Compile()();
        }

        private static IDbCommand Command(IDbConnection db, string sql, IList<object> values)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < values.Count; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private static int Execute(IDbConnection db, string sql, IList<object> values)
        {
            using (var command = Command(db, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static IDbCommand Insert<T>(IDbConnection db, T obj, List<PropertyInfo> columns, string suffix)
        {
            var names = columns.Select(p => Quote(p.Name));
            var parameters = columns.Select((p, i) => "@p" + i);
            return Command(db, $"INSERT INTO {Quote(typeof(T).Name)} ({string.Join(", ", names)})"
                + $" VALUES ({string.Join(", ", parameters)}){suffix}", columns.Select(p => p.GetValue(obj)).ToList());
        }

        private static List<T> Query<T>(IDbConnection db, string sql, IList<object> values)
        {
            var rows = new List<T>();
            var columns = Columns(typeof(T)).ToDictionary(p => p.Name);
            using (var command = Command(db, sql, values))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = Activator.CreateInstance<T>();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        if (columns.TryGetValue(reader.GetName(i), out var property) && !reader.IsDBNull(i))
                        {
                            property.SetValue(row, property.PropertyType == typeof(DateTime)
                                ? reader.GetDateTime(i)
                                : Convert.ChangeType(reader.GetValue(i), property.PropertyType));
                        }
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
