/*
 * Connects to WorkItems.sdf in the app's isolated storage and exposes its WorkItem rows through
 * the WorkItems table.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO.IsolatedStorage;

namespace WorkTime
{
    public class WorkItemDataContext : DataContext
    {
        private const string c_dbConnectionString = "Data Source=isostore:/WorkItems.sdf";
        public Table<WorkItemEntity> WorkItems;

        public WorkItemDataContext(): base(c_dbConnectionString)
        {
        }
    }
}
