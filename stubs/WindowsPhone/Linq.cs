// Stands in for the phone's LINQ to SQL (System.Data.Linq) over a local database file in the
// app's isolated storage. Rows are kept as XML, one element per row with one attribute per column.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Data.Linq.Mapping;

namespace System.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public bool IsPrimaryKey { get; set; }
    }
}

namespace System.Data.Linq
{
    public class DataContext : IDisposable
    {
        const string IsoStorePrefix = "Data Source=isostore:/";
        readonly string fileName;
        readonly List<ITable> tables = new List<ITable>();

        /// <summary>
        /// Fills each Table field of the derived context with a table over the file that the
        /// connection string names.
        /// </summary>
        public DataContext(string fileOrConnection)
        {
            if (!fileOrConnection.StartsWith(IsoStorePrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only isostore data sources are supported: " + fileOrConnection);
            // Everything after the prefix becomes the file name here, including any further
            // settings such as a password or a file mode. The phone parses those as connection
            // settings, and it also accepts appdata:/ sources.
            fileName = fileOrConnection.Substring(IsoStorePrefix.Length);
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    var table = (ITable)Activator.CreateInstance(field.FieldType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null);
                    tables.Add(table);
                    field.SetValue(this, table);
                }
            }
        }

        public bool DatabaseExists()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.FileExists(fileName);
            }
        }

        public void CreateDatabase()
        {
            if (DatabaseExists())
                throw new InvalidOperationException("Database already exists: " + fileName);
            Write(new XElement("Database"));
        }

        /// <summary>
        /// Stores the pending inserts and every tracked row whose columns changed since it was read.
        /// </summary>
        public void SubmitChanges()
        {
            XElement database = Read();
            foreach (var table in tables)
            {
                table.Submit(database);
            }
            Write(database);
        }

        public void Dispose()
        {
        }

        internal XElement Read()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(fileName))
                    throw new InvalidOperationException("The database file cannot be found: " + fileName);
                using (var stream = store.OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return XElement.Load(stream);
                }
            }
        }

        void Write(XElement database)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                database.Save(stream);
            }
        }
    }

    internal interface ITable
    {
        void Submit(XElement database);
    }

    /// <summary>
    /// Unlike the phone's Table, which is IQueryable and turns queries into SQL, this class is only
    /// enumerable, so every query reads the whole file and filters rows in memory. There is also no
    /// DeleteOnSubmit or Attach.
    /// </summary>
    public sealed class Table<TEntity> : IEnumerable<TEntity>, ITable where TEntity : class
    {
        readonly DataContext context;
        readonly string name;
        readonly PropertyInfo[] columns;
        readonly PropertyInfo key;
        // Rows read or inserted by this context, by primary key, with the column values as read.
        readonly Dictionary<string, TEntity> tracked = new Dictionary<string, TEntity>();
        readonly Dictionary<TEntity, XElement> original = new Dictionary<TEntity, XElement>();
        readonly List<TEntity> inserts = new List<TEntity>();

        internal Table(DataContext context)
        {
            this.context = context;
            var table = typeof(TEntity).GetCustomAttribute<TableAttribute>();
            name = table != null && table.Name != null ? table.Name : typeof(TEntity).Name;
            columns = typeof(TEntity).GetProperties().Where(p => p.GetCustomAttribute<ColumnAttribute>() != null).ToArray();
            // Single throws unless exactly one column is marked as primary key, so composite keys,
            // which the phone accepts, fail here.
            key = columns.Single(p => p.GetCustomAttribute<ColumnAttribute>().IsPrimaryKey);
        }

        public void InsertOnSubmit(TEntity entity)
        {
            inserts.Add(entity);
        }

        /// <summary>
        /// Reads the stored rows; a row already tracked by this context comes back as the same
        /// instance, as it was last seen here.
        /// </summary>
        public IEnumerator<TEntity> GetEnumerator()
        {
            var rows = new List<TEntity>();
            foreach (XElement row in context.Read().Elements(name))
            {
                string id = (string)row.Attribute(key.Name);
                TEntity entity;
                if (!tracked.TryGetValue(id, out entity))
                {
                    entity = (TEntity)Activator.CreateInstance(typeof(TEntity));
                    foreach (var column in columns)
                    {
                        XAttribute value = row.Attribute(column.Name);
                        column.SetValue(entity, value == null ? null : TypeDescriptor.GetConverter(column.PropertyType).ConvertFromInvariantString(value.Value));
                    }
                    Track(entity);
                }
                rows.Add(entity);
            }
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void Track(TEntity entity)
        {
            tracked[KeyOf(entity)] = entity;
            original[entity] = ToRow(entity);
        }

        string KeyOf(TEntity entity)
        {
            return Convert.ToString(key.GetValue(entity), CultureInfo.InvariantCulture);
        }

        XElement ToRow(TEntity entity)
        {
            var row = new XElement(name);
            foreach (var column in columns)
            {
                object value = column.GetValue(entity);
                if (value != null)
                    row.SetAttributeValue(column.Name, TypeDescriptor.GetConverter(column.PropertyType).ConvertToInvariantString(value));
            }
            return row;
        }

        void ITable.Submit(XElement database)
        {
            foreach (var entity in inserts)
            {
                if (tracked.ContainsKey(KeyOf(entity)) || database.Elements(name).Any(r => (string)r.Attribute(key.Name) == KeyOf(entity)))
                    throw new InvalidOperationException("Cannot add an entity with a key that is already in use.");
                database.Add(ToRow(entity));
                Track(entity);
            }
            inserts.Clear();
            foreach (var entity in tracked.Values)
            {
                XElement row = ToRow(entity);
                if (XNode.DeepEquals(row, original[entity]))
                    continue;
                // No concurrency check is made. A row changed elsewhere since it was read is
                // overwritten, and a row removed is skipped, where the phone would throw
                // ChangeConflictException.
                XElement stored = database.Elements(name).FirstOrDefault(r => (string)r.Attribute(key.Name) == (string)original[entity].Attribute(key.Name));
                if (stored != null)
                    stored.ReplaceWith(row);
                original[entity] = row;
            }
        }
    }
}
