// Stand-in for Dapper.Contrib (Dapper.Contrib.Extensions), which NuGet does not serve: the CRUD
// helpers and attributes that 008_WebPortalServices calls, built on Dapper, for MySQL/MariaDB.
// Table: [Table]. Key: [Key] (generated) / [ExplicitKey]. Written columns: public read/write
// properties of simple types without [Write(false)].
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ExplicitKeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class WriteAttribute : Attribute
    {
        public WriteAttribute(bool write) { Write = write; }
        public bool Write { get; }
    }

    public static class SqlMapperExtensions
    {
        private class Map
        {
            public string Table;
            public PropertyInfo Key;
            public bool Explicit;
            public PropertyInfo[] Columns;
        }

        private static readonly ConcurrentDictionary<Type, Map> maps = new ConcurrentDictionary<Type, Map>();

        /// <summary>
        /// Only primitives, enums, string, decimal and DateTime (or their nullable forms) count as
        /// columns in this stub, so Guid, byte[] or DateTimeOffset properties are never read or
        /// written, while Dapper.Contrib writes every writable property without Write(false).
        /// </summary>
        private static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime);
        }

        private static Map MapOf(Type type) => maps.GetOrAdd(type, t =>
        {
            var props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType)
                    && p.GetCustomAttribute<WriteAttribute>()?.Write != false).ToArray();
            // Keys come only from attributes in this stub: with neither [Key] nor [ExplicitKey],
            // First throws InvalidOperationException, even for GetAllAsync, whereas Dapper.Contrib
            // takes a property named Id as the key.
            var key = props.FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute)))
                ?? props.First(p => p.IsDefined(typeof(ExplicitKeyAttribute)));
            return new Map
            {
                Table = t.GetCustomAttribute<TableAttribute>().Name,
                Key = key,
                Explicit = key.IsDefined(typeof(ExplicitKeyAttribute)),
                Columns = props
            };
        });

        private static DynamicParameters Params(Map map, object entity)
        {
            var p = new DynamicParameters();
            foreach (var c in map.Columns)
                p.Add(c.Name, c.GetValue(entity));
            return p;
        }

        public static Task<IEnumerable<T>> GetAllAsync<T>(this IDbConnection db) where T : class
            => db.QueryAsync<T>($"SELECT * FROM `{MapOf(typeof(T)).Table}`");

        public static Task<T> GetAsync<T>(this IDbConnection db, object id) where T : class
        {
            var map = MapOf(typeof(T));
            return db.QueryFirstOrDefaultAsync<T>($"SELECT * FROM `{map.Table}` WHERE `{map.Key.Name}` = @id", new { id });
        }

        public static async Task<int> InsertAsync<T>(this IDbConnection db, T entity, IDbTransaction txn = null) where T : class
        {
            var map = MapOf(typeof(T));
            var cols = map.Columns.Where(c => map.Explicit || c != map.Key).ToArray();
            var sql = $"INSERT INTO `{map.Table}` ({string.Join(", ", cols.Select(c => $"`{c.Name}`"))}) " +
                $"VALUES ({string.Join(", ", cols.Select(c => "@" + c.Name))}); SELECT LAST_INSERT_ID();";
            var id = Convert.ToInt32(await db.ExecuteScalarAsync<long>(sql, Params(map, entity), txn));
            if (!map.Explicit)
                map.Key.SetValue(entity, id);
            return id;
        }

        public static async Task<bool> UpdateAsync<T>(this IDbConnection db, T entity, IDbTransaction txn = null) where T : class
        {
            var map = MapOf(typeof(T));
            var sets = map.Columns.Where(c => c != map.Key).Select(c => $"`{c.Name}` = @{c.Name}");
            var sql = $"UPDATE `{map.Table}` SET {string.Join(", ", sets)} WHERE `{map.Key.Name}` = @{map.Key.Name}";
            return await db.ExecuteAsync(sql, Params(map, entity), txn) > 0;
        }

        public static async Task<bool> DeleteAsync<T>(this IDbConnection db, T entity, IDbTransaction txn = null) where T : class
        {
            var map = MapOf(typeof(T));
            var sql = $"DELETE FROM `{map.Table}` WHERE `{map.Key.Name}` = @{map.Key.Name}";
            return await db.ExecuteAsync(sql, Params(map, entity), txn) > 0;
        }
    }
}
