// Stand-in for the SqlSugar ORM, which no registry here serves: an in-memory database that keeps
// one table per entity type and does the work itself. Only the members the plug-in calls are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace SqlSugar
{
    /// <summary>
    /// Marks the key column of an entity; an identity key is numbered by its table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }

        public bool IsIdentity { get; set; }
    }

    /// <summary>
    /// The database. Rows are stored and handed out as copies, so a fetched object changes nothing
    /// stored until it is written back.
    /// </summary>
    public class SqlSugarClient
    {
        private class Table
        {
            public List<object> Rows = new List<object>();
            public int NextId = 1;
        }

        private Dictionary<Type, Table> _tables = new Dictionary<Type, Table>();

        internal void CreateTable(Type type)
        {
            if (!_tables.ContainsKey(type)) _tables[type] = new Table();
        }

        private Table TableOf(Type type)
        {
            if (!_tables.TryGetValue(type, out var table))
                throw new InvalidOperationException($"Table {type.Name} does not exist.");
            return table;
        }

        private static object Copy(object row) =>
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(row, null);

        private static PropertyInfo KeyOf(Type type) =>
            type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true);

        internal void Insert(Type type, object entity, bool identityIntoEntity)
        {
            var table = TableOf(type);
            var row = Copy(entity);
            var key = KeyOf(type);
            if (key != null && key.GetCustomAttribute<SugarColumn>().IsIdentity)
            {
                key.SetValue(row, table.NextId++);
                if (identityIntoEntity) key.SetValue(entity, key.GetValue(row));
            }
            table.Rows.Add(row);
        }

        internal int Update(Type type, object entity)
        {
            var table = TableOf(type);
            var key = KeyOf(type);
            var id = key.GetValue(entity);
            var index = table.Rows.FindIndex(r => Equals(key.GetValue(r), id));
            if (index < 0) return 0;
            table.Rows[index] = Copy(entity);
            return 1;
        }

        public SugarQueryable<T> Queryable<T>() =>
            new SugarQueryable<T>(TableOf(typeof(T)).Rows.Select(r => (T)Copy(r)).ToList());

        public SugarInsertable<T> Insertable<T>(T entity) => new SugarInsertable<T>(this, entity);

        public SugarUpdateable<T> Updateable<T>(T entity) => new SugarUpdateable<T>(this, entity);

        public SugarStorageable<T> Storageable<T>(T entity) => new SugarStorageable<T>(this, entity);

        /// <summary>
        /// Runs the action; when it throws, every table goes back to what it held before, and the
        /// exception is not thrown on but handed back in the result.
        /// </summary>
        public DbResult<bool> UseTran(Action action)
        {
            return UseTranAsync(() =>
            {
                action();
                return Task.CompletedTask;
            }).GetAwaiter().GetResult();
        }

        public async Task<DbResult<bool>> UseTranAsync(Func<Task> action)
        {
            var saved = _tables.ToDictionary(t => t.Key, t => new Table { Rows = t.Value.Rows.ToList(), NextId = t.Value.NextId });
            try
            {
                await action();
                return new DbResult<bool> { IsSuccess = true };
            }
            catch (Exception ex)
            {
                _tables = saved;
                return new DbResult<bool> { ErrorException = ex };
            }
        }
    }

    /// <summary>
    /// How a transaction ended: IsSuccess, or the exception that rolled it back.
    /// </summary>
    public class DbResult<T>
    {
        public bool IsSuccess { get; set; }

        public Exception ErrorException { get; set; }
    }

    /// <summary>
    /// A query over copies of a table's rows, taken when the query was made.
    /// </summary>
    public class SugarQueryable<T>
    {
        private readonly IEnumerable<T> _rows;

        internal SugarQueryable(IEnumerable<T> rows)
        {
            _rows = rows;
        }

        public SugarQueryable<T> Where(Expression<Func<T, bool>> predicate) => new SugarQueryable<T>(_rows.Where(predicate.Compile()));

        public SugarQueryable<T> OrderBy(Expression<Func<T, object>> key) => new SugarQueryable<T>(_rows.OrderBy(key.Compile()));

        /// <summary>
        /// The first row, or null when nothing matches.
        /// </summary>
        public T First() => _rows.FirstOrDefault();

        public T First(Expression<Func<T, bool>> predicate) => Where(predicate).First();

        public Task<T> FirstAsync() => Task.FromResult(First());

        public Task<T> FirstAsync(Expression<Func<T, bool>> predicate) => Task.FromResult(First(predicate));

        public List<T> ToList() => _rows.ToList();

        public Task<List<T>> ToListAsync() => Task.FromResult(ToList());
    }

    /// <summary>
    /// A write of one entity, done by one of the Execute methods.
    /// </summary>
    public abstract class SugarCommand<T>
    {
        protected readonly SqlSugarClient _client;
        protected readonly T _entity;

        internal SugarCommand(SqlSugarClient client, T entity)
        {
            _client = client;
            _entity = entity;
        }
    }

    /// <summary>
    /// An insert; the row always gets the next identity of its table, whatever Id the entity has.
    /// </summary>
    public class SugarInsertable<T> : SugarCommand<T>
    {
        internal SugarInsertable(SqlSugarClient client, T entity) : base(client, entity)
        {
        }

        public int ExecuteCommand()
        {
            _client.Insert(typeof(T), _entity, false);
            return 1;
        }

        public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());

        public bool ExecuteCommandIdentityIntoEntity()
        {
            _client.Insert(typeof(T), _entity, true);
            return true;
        }

        public Task<bool> ExecuteCommandIdentityIntoEntityAsync() => Task.FromResult(ExecuteCommandIdentityIntoEntity());
    }

    /// <summary>
    /// Replaces the stored row that has the entity's primary key.
    /// </summary>
    public class SugarUpdateable<T> : SugarCommand<T>
    {
        internal SugarUpdateable(SqlSugarClient client, T entity) : base(client, entity)
        {
        }

        /// <summary>
        /// The number of rows replaced, 0 when no row has the key.
        /// </summary>
        public int ExecuteCommand() => _client.Update(typeof(T), _entity);

        public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
    }

    /// <summary>
    /// Updates the row with the entity's key where there is one, else inserts the entity.
    /// </summary>
    public class SugarStorageable<T> : SugarCommand<T>
    {
        internal SugarStorageable(SqlSugarClient client, T entity) : base(client, entity)
        {
        }

        public T ExecuteReturnEntity()
        {
            if (_client.Update(typeof(T), _entity) == 0) _client.Insert(typeof(T), _entity, true);
            return _entity;
        }

        public Task<T> ExecuteReturnEntityAsync() => Task.FromResult(ExecuteReturnEntity());
    }
}
