/*
 * Finds the folder mapped to a box id with the inherited GetSingle query.
 */
using System.Linq.Expressions;

using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.Entity.Infrastructure;

using RALNONIA.DAL.Interfaces;
using static RALNONIA.SqliteConnection;

using System.Data.Common;

namespace RALNONIA.DAL
{
    public class BoxMappingRepository : GenericDataRepository<Box_Mapping>
    {
        #region interface implementation
        #endregion interface implementation


        public string GetMappedFolderForBox(string boxId)
        {
            Box_Mapping boxMap = GetSingle(b => b.bid == boxId);
            // A null result means no row matched, but a matching row whose mapped_directory is
            // null also yields null.
            if (boxMap == null)
            {
                return null;
            }

            return boxMap.mapped_directory;
        }
    }
}
