/*
 * Holds the name of the work item being passed between the pages.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Windows;

namespace WorkTime
{
    public class CommonData
    {
        public static string CurrentWorkItemName;
    }
}
